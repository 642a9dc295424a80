using System;
using System.IO;

namespace Obtanix.Utility
{
	/// <summary>
	/// A stream with a header, so it can determine if it is of the correct format and the versioning.
	/// </summary>
	public class FormattedStream : Stream
	{
		/// <summary>
		/// A simple enum for the format types available.
		/// </summary>
		public enum FormatTypes : ulong
		{
			/// <summary>
			/// The format of a simple settings file.
			/// </summary>
			Setting = 14004345274117732884,

			/// <summary>
			/// The format of a simple tool document.
			/// </summary>
			ToolDocument = 14004345274117732885,

			/// <summary>
			/// The format of a GZiped Sid file.
			/// </summary>
			GZipXmlSid = 14004345274117732886,

			/// <summary>
			/// The format of a binary file that encodes the symbol - signal bindings.
			/// </summary>
			Bindings = 14004345274117732887,

			/// <summary>
			/// The format of the application properties.
			/// </summary>
			ApplicationProperties = 14004345274117732888,

			/// <summary>
			/// The format of a sealed tool.
			/// </summary>
			SealedTool = 14004345274117732889,

			/// <summary>
			/// The format of a sealed data log.
			/// </summary>
			DataLog = 14004345274117732896,

			/// <summary>
			/// The format of a sealed data log for recovery.
			/// </summary>
			DataLogRecovery = 14004345274117732897,

			/// <summary>
			/// The format of a Tool Bench application.
			/// </summary>
			Application = 14004345274117732898,

			/// <summary>
			/// The format of a Tool Bench update.
			/// </summary>
			UpdatePackage = 14004345274117732899,

			/// <summary>
			/// The format of a Tool Bench update project.
			/// </summary>
			UpdateProject = 14004345274117732900
		}

		/// <summary>
		/// The header is an 8-byte format id followed by a 2-byte version, both little-endian, 10
		/// bytes in all.
		/// </summary>
		private const int SizeOfFormat = 8;
		private const int SizeOfVersion = 2;
		private const int SizeOfFormatInfo = SizeOfFormat + SizeOfVersion;
		private readonly Stream _stream;
		private ushort _version;
		private FormatTypes _formatType;

		/// <summary>
		/// Initializes a new instance of the <see cref="FormattedStream"/> class.
		/// </summary>
		/// <param name="stream">The contained <see cref="Stream"/>.</param>
		public FormattedStream(Stream stream)
		{
			_stream = stream;
			// The constructor consumes the header, so the wrapped stream must be positioned at its
			// first byte.
			this.ReadFormat();
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="FormattedStream"/> class.
		/// </summary>
		/// <param name="stream">The contained <see cref="Stream"/>.</param>
		/// <param name="formatType">The format of the file.</param>
		/// <param name="version">The Version of the file.</param>
		public FormattedStream(Stream stream, FormatTypes formatType, ushort version)
			: this(stream, stream, formatType, version)
		{
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="FormattedStream"/> class.
		/// </summary>
		/// <param name="baseStream">The base <see cref="Stream"/> to write the format header to.</param>
		/// <param name="stream">The contained <see cref="Stream"/>.</param>
		/// <param name="formatType">The format of the file.</param>
		/// <param name="version">The Version of the file.</param>
		public FormattedStream(Stream baseStream, Stream stream, FormatTypes formatType, ushort version)
		{
			_stream = stream;
			_formatType = formatType;
			_version = version;
			// In the four-argument form the header goes to baseStream while the data goes to
			// stream. Position, Length and Seek still subtract 10 from stream, so stream must hold
			// the header too.
			this.WriteFormat(baseStream);
		}

		/// <summary>
		/// Gets the version of the file.
		/// </summary>
		/// <value>
		/// The version of the file.
		/// </value>
		public ushort Version => _version;

		/// <summary>
		/// Gets the format of the file.
		/// </summary>
		/// <value>
		/// The format of the file.
		/// </value>
		public FormatTypes FormatType => _formatType;

		/// <summary>
		///   <c>true</c> if the stream supports reading; otherwise, <c>false</c>.
		/// </summary>
		public override bool CanRead => _stream.CanRead;

		/// <summary>
		/// <c>true</c> if the stream supports seeking; otherwise, <c>false</c>.
		/// </summary>
		public override bool CanSeek => _stream.CanSeek;

		/// <summary>
		/// <c>true</c> if the stream supports writing; otherwise, <c>false</c>.
		/// </summary>
		public override bool CanWrite => _stream.CanWrite;

		/// <summary>
		/// When overridden in a derived class, gets or sets the current position within the stream.
		/// </summary>
		public override long Position
		{
			get
			{
				// Positions are reported relative to the end of the header. For example, an inner
				// position of 10 is reported as 0.
				return _stream.Position - SizeOfFormatInfo;
			}

			set
			{
				_stream.Position = value + SizeOfFormatInfo;
			}
		}

		/// <summary>
		/// When overridden in a derived class, gets the length in bytes of the stream.
		/// </summary>
		public override long Length => _stream.Length - SizeOfFormatInfo;

		/// <summary>
		/// Closes the current stream and releases any resources (such as sockets and file handles) associated with the current stream.
		/// Instead of calling this method, ensure that the stream is properly disposed.
		/// </summary>
		public override void Close()
		{
			_stream.Close();
		}

		/// <summary>
		/// Writes the format header.
		/// </summary>
		/// <param name="stream">The stream to write the header to.</param>
		private void WriteFormat(Stream stream)
		{
			var bytes = BitConverter.GetBytes((ulong)_formatType);
			// Reversal on big-endian hosts keeps the on-disk header little-endian whatever the
			// machine.
			if (!BitConverter.IsLittleEndian) Array.Reverse(bytes);
			stream.Write(bytes, 0, bytes.Length);

			bytes = BitConverter.GetBytes(_version);
			if (!BitConverter.IsLittleEndian) Array.Reverse(bytes);
			stream.Write(bytes, 0, bytes.Length);
		}

		/// <summary>
		/// Reads the stream format.
		/// </summary>
		private void ReadFormat()
		{
			var bytes = new byte[SizeOfFormat];
			// Reads until the header is full or the stream ends, so a stream shorter than the header
			// leaves zero bytes in the decoded format and version.
			_stream.ReadAtLeast(bytes, bytes.Length, false);
			if (!BitConverter.IsLittleEndian) Array.Reverse(bytes);
			// Any value is accepted, including ones that match no FormatTypes member; callers must
			// check FormatType themselves.
			_formatType = (FormatTypes)BitConverter.ToUInt64(bytes, 0);

			bytes = new byte[SizeOfVersion];
			_stream.ReadAtLeast(bytes, bytes.Length, false);
			if (!BitConverter.IsLittleEndian) Array.Reverse(bytes);
			_version = BitConverter.ToUInt16(bytes, 0);
		}

		/// <summary>
		/// When overridden in a derived class, writes a sequence of bytes to the current stream and advances
		/// the current position within this stream by the number of bytes written.
		/// </summary>
		/// <param name="buffer">
		/// An array of bytes. This method copies count bytes from buffer to the current stream.
		/// </param>
		/// <param name="offset">
		/// The zero-based byte offset in buffer at which to begin copying bytes to the current stream.
		/// </param>
		/// <param name="count">The number of bytes to be written to the current stream.</param>
		/// <exception cref="T:System.ArgumentException">
		/// The sum of offset and count is greater than the buffer length.
		/// </exception>
		/// <exception cref="T:System.ArgumentNullException">
		///   <paramref name="buffer"/> is null.
		/// </exception>
		/// <exception cref="T:System.IO.IOException">An I/O error occurs.</exception>
		/// <exception cref="T:System.NotSupportedException">
		/// The stream does not support writing.
		/// </exception>
		/// <exception cref="T:System.ObjectDisposedException">
		/// The stream has been closed.
		/// </exception>
		/// <exception cref="T:System.ArgumentOutOfRangeException">
		/// <paramref name="offset" /> or <paramref name="count" /> is negative.
		/// </exception>
		public override void Write(byte[] buffer, int offset, int count)
		{
			_stream.Write(buffer, offset, count);
		}

		/// <summary>
		/// When overridden in a derived class, clears all buffers for this stream and causes any buffered data to be written to the underlying device.
		/// </summary>
		/// <exception cref="T:System.IO.IOException">An I/O error occurs.</exception>
		public override void Flush()
		{
			_stream.Flush();
		}

		/// <summary>
		/// When overridden in a derived class, sets the position within the current stream.
		/// </summary>
		/// <param name="offset">A byte offset relative to the origin parameter.</param>
		/// <param name="origin">
		/// A value of type <see cref="T:System.IO.SeekOrigin"/> indicating the reference point used to
		/// obtain the new position.
		/// </param>
		/// <returns>
		/// The new position within the current stream.
		/// </returns>
		/// <exception cref="T:System.IO.IOException">An I/O error occurs.</exception>
		/// <exception cref="T:System.NotSupportedException">
		/// The stream does not support seeking, such as if the stream is constructed from a pipe or console output.
		/// </exception>
		/// <exception cref="T:System.ObjectDisposedException">
		/// The stream has been closed.
		/// </exception>
		public override long Seek(long offset, SeekOrigin origin)
		{
			if (origin == SeekOrigin.Begin)
			{
				// Only Begin is shifted past the header; Current and End offsets work the same on
				// the inner stream as here.
				return _stream.Seek(offset + SizeOfFormatInfo, origin) - SizeOfFormatInfo;
			}

			return _stream.Seek(offset, origin) - SizeOfFormatInfo;
		}

		/// <summary>
		/// When overridden in a derived class, sets the length of the current stream.
		/// </summary>
		/// <param name="value">The desired length of the current stream in bytes.</param>
		/// <exception cref="T:System.IO.IOException">An I/O error occurs.</exception>
		/// <exception cref="T:System.NotSupportedException">
		/// The stream does not support both writing and seeking, such as if the stream is constructed from a pipe or console output.
		/// </exception>
		/// <exception cref="T:System.ObjectDisposedException">
		/// The stream has been closed.
		/// </exception>
		public override void SetLength(long value)
		{
			// The header bytes are counted in the inner length, so SetLength(0) leaves exactly the
			// 10 header bytes.
			_stream.SetLength(SizeOfFormatInfo + value);
		}

		/// <summary>
		/// When overridden in a derived class, reads a sequence of bytes from the current stream
		/// and advances the position within the stream by the number of bytes read.
		/// </summary>
		/// <param name="buffer">
		/// An array of bytes. When this method returns, the buffer contains the specified byte array with the
		/// values between offset and (offset + count - 1) replaced by the bytes read from the current source.
		/// </param>
		/// <param name="offset">The zero-based byte offset in buffer at which to begin storing the data read from the current stream.</param>
		/// <param name="count">The maximum number of bytes to be read from the current stream.</param>
		/// <returns>
		/// The total number of bytes read into the buffer. This can be less than the number of bytes requested
		/// if that many bytes are not currently available, or zero (0) if the end of the stream has been reached.
		/// </returns>
		/// <exception cref="T:System.ArgumentException">
		/// The sum of offset and count is larger than the buffer length.
		/// </exception>
		/// <exception cref="T:System.ArgumentNullException">
		///   <paramref name="buffer"/> is null.
		/// </exception>
		/// <exception cref="T:System.IO.IOException">An I/O error occurs.</exception>
		/// <exception cref="T:System.NotSupportedException">
		/// The stream does not support reading.
		/// </exception>
		/// <exception cref="T:System.ObjectDisposedException">
		/// The stream has been closed.
		/// </exception>
		/// <exception cref="T:System.ArgumentOutOfRangeException">
		/// <paramref name="offset" /> or <paramref name="count" /> is negative.
		/// </exception>
		public override int Read(byte[] buffer, int offset, int count)
		{
			// Reads pass straight through, so the caller sees data from the current inner
			// position, after the header.
			return _stream.Read(buffer, offset, count);
		}
	}
}
