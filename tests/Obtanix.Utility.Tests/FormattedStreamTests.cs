/*
 * Tests for FormattedStream's header. Writing through the stream first puts a ten-byte header on
 * the underlying stream. Reading the file back exposes the format type and version, while
 * Position, Length and Seek count only the data after the header.
 */
using System.IO;
using Xunit;

namespace Obtanix.Utility.Tests
{
	public class FormattedStreamTests
	{
		[Fact]
		public void Header_IsWrittenAndReadBack()
		{
			var file = new MemoryStream();
			var writer = new FormattedStream(file, FormattedStream.FormatTypes.DataLog, 0x0102);
			writer.Write(new byte[] { 7, 8, 9 }, 0, 3);
			var expectedHeader = new byte[] { 0x20, 0x3A, 0xB5, 0x1F, 0xD4, 0x6D, 0x59, 0xC2, 0x02, 0x01 };
			Assert.Equal(expectedHeader, file.ToArray()[..10]);

			var reader = new FormattedStream(new MemoryStream(file.ToArray()));
			Assert.Equal(FormattedStream.FormatTypes.DataLog, reader.FormatType);
			Assert.Equal(0x0102, reader.Version);
			Assert.Equal(0, reader.Position);
			// The file holds 13 bytes, but the ten header bytes are not counted.
			Assert.Equal(3, reader.Length);
			Assert.Equal(1, reader.Seek(1, SeekOrigin.Begin));
			Assert.Equal(1, reader.Position);
			Assert.Equal(8, reader.ReadByte());
			Assert.Equal(3, reader.Seek(0, SeekOrigin.End));
		}

		[Fact]
		public void FourArgumentForm_WritesTheHeaderToTheBaseStream()
		{
			var header = new MemoryStream();
			var data = new MemoryStream();
			// In the four-argument form, the header goes to the first stream and the data to the
			// second.
			var writer = new FormattedStream(header, data, FormattedStream.FormatTypes.Setting, 1);
			writer.Write(new byte[] { 7 }, 0, 1);
			Assert.Equal(10, header.Length);
			Assert.Equal(new byte[] { 7 }, data.ToArray());
		}
	}
}
