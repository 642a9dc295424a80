/*
 * Tests for MemoryDataStream's binary reads and writes in both byte orders; the first constructor
 * flag selects little-endian. Each test either writes through the Write methods, resets Position
 * to 0 and reads the values back, or compares EncodedData with the expected bytes. The tests also
 * cover errors at the end of the data, timer and WG time encodings, terminated and bounded
 * strings, length changes, moving bytes to another stream, and content equality.
 */
using System;
using System.IO;
using System.Text;
using Xunit;

namespace Obtanix.Utility.Tests
{
	public class DataStreamTests
	{
		[Theory]
		[InlineData(false, new byte[] { 0x12, 0x34, 0x00, 0x01, 0x80, 0x00 })]
		[InlineData(true, new byte[] { 0x34, 0x12, 0x00, 0x80, 0x01, 0x00 })]
		public void Write_UsesTheByteOrder(bool isLittleEndian, byte[] expected)
		{
			var stream = new MemoryDataStream(isLittleEndian, true);
			stream.WriteUInt16(0x1234);
			stream.WriteFixed16x16(1.5m);
			// Fixed16x16 stores 1.5 as 1.5 × 65536 = 0x00018000 in four bytes. Big-endian order
			// therefore gives 12 34 00 01 80 00, and little-endian order gives 34 12 00 80 01 00.
			Assert.Equal(expected, stream.EncodedData);
		}

		[Theory]
		[InlineData(false)]
		[InlineData(true)]
		public void Numbers_ReadBackAsWritten(bool isLittleEndian)
		{
			var stream = new MemoryDataStream(isLittleEndian, true);
			stream.WriteUInt8(200);
			stream.WriteInt8(-5);
			stream.WriteUInt16(65000);
			stream.WriteInt16(-2);
			stream.WriteUInt32(4000000000);
			stream.WriteInt32(-100000);
			stream.WriteSingle(1.25f);
			stream.WriteBoolean8(true);
			stream.WriteFixed16x16(-1.5m);
			stream.Position = 0;

			Assert.Equal(200, stream.ReadUInt8());
			Assert.Equal(-5, stream.ReadInt8());
			Assert.Equal(65000, stream.ReadUInt16());
			Assert.Equal(-2, stream.ReadInt16());
			Assert.Equal(4000000000, stream.ReadUInt32());
			Assert.Equal(-100000, stream.ReadInt32());
			Assert.Equal(1.25f, stream.ReadSingle());
			Assert.True(stream.ReadBoolean8());
			Assert.Equal(-1.5m, stream.ReadFixed16x16());
		}

		[Fact]
		public void Read_PastTheEnd_Throws()
		{
			var stream = new MemoryDataStream(new byte[] { 1, 2, 3 }, true, true);
			// An Int32 needs four bytes but only three exist, so the read fails with this message.
			Assert.Equal("Stream too short", Assert.Throws<IOException>(() => stream.ReadInt32()).Message);
			// Position 3 is the end of the data, so even the one-byte reads throw.
			stream.Position = 3;
			Assert.Throws<IOException>(() => stream.ReadUInt8());
			Assert.Throws<IOException>(() => stream.ReadInt8());
			Assert.Throws<IOException>(() => stream.ReadBoolean8());
		}

		[Fact]
		public void WriteTimer_RoundsUpToTheNextStep()
		{
			var stream = new MemoryDataStream(true, true);
			stream.WriteTimer(TimeSpan.FromSeconds(1), 0.01f);
			// 1.005 s is 100.5 steps of 0.01 s, and the test expects it rounded up to 101. One
			// second is exactly 100 steps.
			stream.WriteTimer(TimeSpan.FromSeconds(1.005), 0.01f);
			stream.Position = 0;
			Assert.Equal(100u, stream.ReadUInt32());
			Assert.Equal(101u, stream.ReadUInt32());
		}

		[Fact]
		public void ReadTimer_GivesExactTicks()
		{
			var stream = new MemoryDataStream(true, true);
			stream.WriteUInt32(1500);
			stream.WriteUInt32(8000);
			stream.Position = 0;
			Assert.Equal(TimeSpan.FromMilliseconds(1500), stream.ReadTimer(0.001f));
			// The stored value counts steps: 1500 × 0.001 s = 1.5 s and 8000 × 0.00025 s = 2 s,
			// and both are expected as exact TimeSpans.
			Assert.Equal(TimeSpan.FromSeconds(2), stream.ReadTimer(0.00025f));
		}

		[Fact]
		public void WgTime_IsSecondsAndMicroseconds()
		{
			var stream = new MemoryDataStream(true, true);
			stream.WriteWgTime(TimeSpan.FromMilliseconds(1001));
			// 1001 ms splits into 1 whole second and 1000 (0x03E8) microseconds, and each part is
			// a four-byte little-endian field.
			Assert.Equal(new byte[] { 1, 0, 0, 0, 0xE8, 0x03, 0, 0 }, stream.EncodedData);
			stream.Position = 0;
			Assert.Equal(TimeSpan.FromMilliseconds(1001), stream.ReadWgTime());
		}

		[Fact]
		public void NullTerminatedStrings_ReadBackOneByOne()
		{
			var stream = new MemoryDataStream(true, true);
			stream.WriteString("ab", Encoding.UTF8);
			// With the second flag true, each string is followed by a terminator, so each read
			// stops at its own terminator.
			stream.WriteString("cd", Encoding.UTF8);
			stream.Position = 0;
			Assert.Equal("ab", stream.ReadString(Encoding.UTF8));
			Assert.Equal("cd", stream.ReadString(Encoding.UTF8));
		}

		[Fact]
		public void UnterminatedString_TakesAllTheRest()
		{
			// With the second flag false, no terminators are written, so a single read takes every
			// remaining byte.
			var stream = new MemoryDataStream(true, false);
			stream.WriteString("ab", Encoding.UTF8);
			stream.WriteString("cd", Encoding.UTF8);
			stream.Position = 0;
			Assert.Equal("abcd", stream.ReadString(Encoding.UTF8));
		}

		[Fact]
		public void WriteBoundedString_LeavesTheTerminatorOutWhenFull()
		{
			var stream = new MemoryDataStream(true, true);
			stream.WriteBoundedString("ab", Encoding.ASCII, 3);
			stream.WriteBoundedString("cde", Encoding.ASCII, 3);
			// "ab" is shorter than the 3-byte bound and gets its terminator. "cde" fills the bound
			// and is written without one.
			Assert.Equal(Encoding.ASCII.GetBytes("ab\0cde"), stream.EncodedData);
		}

		[Fact]
		public void ReadString_MarksOrRejectsUndecodableBytes()
		{
			var data = new byte[] { 0x61, 0xFF, 0 };
			// 0xFF is never valid in UTF-8. The default decoder replaces it with U+FFFD, while an
			// encoding with exception fallback throws.
			Assert.Equal("a\uFFFD", new MemoryDataStream(data, true, true).ReadString(Encoding.UTF8));

			var strict = Encoding.GetEncoding("utf-8", EncoderFallback.ExceptionFallback, DecoderFallback.ExceptionFallback);
			Assert.Throws<DecoderFallbackException>(() => new MemoryDataStream(data, true, true).ReadString(strict));
		}

		[Fact]
		public void ReadOnlyData_CannotBeWritten()
		{
			var stream = new MemoryDataStream(new byte[] { 0x12, 0x34 }, false, true);
			// Big-endian order reads 12 34 as 0x1234. Writing into this array-backed stream is
			// refused.
			Assert.Equal(0x1234, stream.ReadUInt16());
			Assert.Throws<NotSupportedException>(() => stream.WriteUInt8(1));
		}

		[Fact]
		public void SetLength_CutsAndPadsTheEncodedData()
		{
			var stream = new MemoryDataStream(16, false, true);
			stream.WriteUInt32(0x01020304);
			// Shortening drops the tail of the big-endian bytes 01 02 03 04, and lengthening pads
			// with zero.
			stream.SetLength(2);
			Assert.Equal(new byte[] { 1, 2 }, stream.EncodedData);
			stream.SetLength(3);
			Assert.Equal(new byte[] { 1, 2, 0 }, stream.EncodedData);
		}

		[Fact]
		public void MoveBytesTo_MovesAtMostWhatIsLeft()
		{
			var stream = new MemoryDataStream(new byte[] { 1, 2, 3, 4 }, true, true) { Position = 1 };
			var target = new MemoryStream();
			stream.MoveBytesTo(target, 2);
			// Starting at position 1, the first call moves bytes 2 and 3. Only byte 4 is left for
			// the request of 10.
			stream.MoveBytesTo(target, 10);
			Assert.Equal(new byte[] { 2, 3, 4 }, target.ToArray());
		}

		[Fact]
		public void Equals_ComparesContentFromTheStart()
		{
			var a = new MemoryDataStream(true, true);
			var b = new MemoryDataStream(true, true);
			var c = new MemoryDataStream(true, true);
			a.WriteInt32(1);
			b.WriteInt32(2);
			c.WriteInt32(1);

			Assert.False(a.Equals(b));
			c.Position = 2;
			// Equals compares the content from the start whatever Position is, and leaves both
			// positions where they were.
			Assert.True(a.Equals(c));
			Assert.Equal(4, a.Position);
			Assert.Equal(2, c.Position);
			Assert.True(a.Equals(a));
			Assert.False(a.Equals(new MemoryDataStream(true, true)));
			// The bytes are the same, but this stream uses the other byte-order flag and is built
			// over an array, and the test expects it to be unequal.
			Assert.False(a.Equals(new MemoryDataStream(a.EncodedData, false, true)));
		}
	}
}
