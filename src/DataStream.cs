using System;
using System.IO;
using System.Text;

namespace Obtanix.Utility
{
	/// <summary>
	/// A reader for taking a encoded memory stream and returning the decoded values.
	/// </summary>
	public class DataStream : IDisposable
	{
		/// <summary>
		/// The character that marks bytes which could not be decoded.
		/// </summary>
		private const string ReplacementCharacter = "�";

		/// <summary>
		/// Gets the encoded <see cref="Stream"/> of the <see cref="DataStream"/> instance.
		/// </summary>
		private readonly Stream _encodedStream;

		/// <summary>
		/// True if the byte order of the data differs from the byte order of the machine.
		/// </summary>
		private bool _orderReversed;

		/// <summary>
		/// True if strings are null terminated.
		/// </summary>
		private readonly bool _stringsNullTerminated;

		/// <summary>
		/// Initializes a new instance of the <see cref="DataStream"/> class.
		/// </summary>
		/// <param name="encodedStream">The encoded <see cref="Stream"/>.</param>
		/// <param name="isLittleEndian">True if the reader acts upon little endian values.</param>
		/// <param name="stringsNullTerminated">True if strings will be assumed to be null terminated, otherwise false.</param>
		public DataStream(Stream encodedStream, bool isLittleEndian, bool stringsNullTerminated)
		{
			_encodedStream = encodedStream;
			// XOR is true when the host byte order differs from the requested one, and only then
			// are bytes reversed. For example, a little-endian host reading big-endian data sets
			// it to true.
			_orderReversed = BitConverter.IsLittleEndian ^ isLittleEndian;
			_stringsNullTerminated = stringsNullTerminated;
		}

		/// <summary>
		/// Called when an object should release its resources.
		/// </summary>
		public void Dispose()
		{
			// Disposing this reader also disposes the stream passed in, so callers must not use
			// that stream afterwards.
			_encodedStream.Dispose();
		}

		/// <summary>
		/// Gets the encoded <see cref="Stream" />.
		/// </summary>
		/// <value>The encoded <see cref="Stream" />.</value>
		public Stream EncodedStream => _encodedStream;

		/// <summary>
		/// Gets or sets a value indicating whether the <see cref="DataStream" /> is Little/Big Endian.
		/// </summary>
		/// <value><c>true</c> if the <see cref="DataStream" /> is Little Endian; otherwise, <c>false</c>.</value>
		public bool IsLittleEndian
		{
			get
			{
				// Applying XOR again with the host order recovers the requested data order.
				return _orderReversed ^ BitConverter.IsLittleEndian;
			}

			set
			{
				_orderReversed = BitConverter.IsLittleEndian ^ value;
			}
		}

		/// <summary>
		/// Gets or sets the current position.
		/// </summary>
		/// <value>
		/// The current position.
		/// </value>
		public long Position
		{
			get
			{
				return _encodedStream.Position;
			}

			set
			{
				_encodedStream.Position = value;
			}
		}

		/// <summary>
		/// The length of the stream.
		/// </summary>
		public long Length => _encodedStream.Length;

		/// <summary>
		/// Parses an <see cref="Byte"/> from the next available element of the encoded <see cref="Stream" />.
		/// </summary>
		/// <returns>The decoded <see cref="Byte"/>.</returns>
		public byte ReadUInt8()
		{
			if ((this._encodedStream.Length - this._encodedStream.Position) < 1)
			{
				throw new IOException("Stream too short");
			}

			// The length check above is what rules out ReadByte returning -1 here.
			return (byte)_encodedStream.ReadByte();
		}

		/// <summary>
		/// Writes the <see cref="byte" /> to the next available element of the encoded <see cref="Stream" />.
		/// </summary>
		/// <param name="value">The <see cref="byte"/> to be written.</param>
		public void WriteUInt8(byte value)
		{
			_encodedStream.WriteByte(value);
		}

		/// <summary>
		/// Parses an <see cref="SByte"/> from the next available element of the encoded <see cref="Stream" />.
		/// </summary>
		/// <returns>The decoded <see cref="SByte"/>.</returns>
		public sbyte ReadInt8()
		{
			if ((this._encodedStream.Length - this._encodedStream.Position) < 1)
			{
				throw new IOException("Stream too short");
			}

			return (sbyte)this.ReadUInt8();
		}

		/// <summary>
		/// Writes the <see cref="sbyte" /> to the next available element of the encoded <see cref="Stream" />.
		/// </summary>
		/// <param name="value">The <see cref="sbyte"/> to be written.</param>
		public void WriteInt8(sbyte value)
		{
			WriteUInt8((byte)value);
		}

		/// <summary>
		/// Parses an <see cref="UInt16"/> from the next available elements of the encoded <see cref="Stream" />.
		/// </summary>
		/// <returns>The decoded <see cref="UInt16"/>.</returns>
		public ushort ReadUInt16()
		{
			// ReadBytes has already put the bytes into host order, so BitConverter can decode them
			// directly.
			return BitConverter.ToUInt16(this.ReadBytes(2), 0);
		}

		/// <summary>
		/// Writes the <see cref="ushort" /> to the next available elements of the encoded <see cref="Stream" />.
		/// </summary>
		/// <param name="value">The <see cref="ushort"/> to be written.</param>
		public void WriteUInt16(ushort value)
		{
			// GetBytes produces host-order bytes, and WriteBytes reverses them when the data order
			// differs.
			WriteBytes(BitConverter.GetBytes(value));
		}

		/// <summary>
		/// Parses an <see cref="Int16"/> from the next available elements of the encoded <see cref="Stream" />.
		/// </summary>
		/// <returns>The decoded <see cref="Int16"/>.</returns>
		public short ReadInt16()
		{
			return (short)this.ReadUInt16();
		}

		/// <summary>
		/// Writes the <see cref="short" /> to the next available elements of the encoded <see cref="Stream" />.
		/// </summary>
		/// <param name="value">The <see cref="short"/> to be written.</param>
		public void WriteInt16(short value)
		{
			WriteUInt16((ushort)value);
		}

		/// <summary>
		/// Parses a <see cref="UInt32"/> from the next available elements of the encoded <see cref="Stream" />.
		/// </summary>
		/// <returns>The decoded <see cref="UInt32"/>.</returns>
		public uint ReadUInt32()
		{
			return BitConverter.ToUInt32(this.ReadBytes(4), 0);
		}

		/// <summary>
		/// Writes the <see cref="uint" /> to the next available elements of the encoded <see cref="Stream" />.
		/// </summary>
		/// <param name="value">The <see cref="uint"/> to be written.</param>
		public void WriteUInt32(uint value)
		{
			WriteBytes(BitConverter.GetBytes(value));
		}

		/// <summary>
		/// Parses an <see cref="Int32"/> from the next available elements of the encoded <see cref="Stream" />.
		/// </summary>
		/// <returns>The decoded <see cref="Int32"/>.</returns>
		public int ReadInt32()
		{
			return (int)this.ReadUInt32();
		}

		/// <summary>
		/// Writes the <see cref="int" /> to the next available elements of the encoded <see cref="Stream" />.
		/// </summary>
		/// <param name="value">The <see cref="int"/> to be written.</param>
		public void WriteInt32(int value)
		{
			WriteUInt32((uint)value);
		}

		/// <summary>
		/// Parses a <see cref="Single"/> from the next available elements of the encoded <see cref="Stream" />.
		/// </summary>
		/// <returns>The decoded <see cref="Single"/>.</returns>
		public float ReadSingle()
		{
			return BitConverter.ToSingle(this.ReadBytes(4), 0);
		}

		/// <summary>
		/// Writes the <see cref="float" /> to the next available elements of the encoded <see cref="Stream" />.
		/// </summary>
		/// <param name="value">The <see cref="float"/> to be written.</param>
		public void WriteSingle(float value)
		{
			WriteBytes(BitConverter.GetBytes(value));
		}

		/// <summary>
		/// Parses an <see cref="TimeSpan"/> from the next available elements of the encoded <see cref="Stream" />.
		/// </summary>
		/// <param name="resolution">The resolution of the <see cref="TimeSpan"/> to be decoded.</param>
		/// <returns>The decoded <see cref="TimeSpan"/>.</returns>
		public TimeSpan ReadTimer(float resolution)
		{
			// NOTE: The resolution is taken as a Decimal, so small values of resolution give exact ticks.
			// This case is needed for the speedfeedbackresolution, which is the
			// smallest resolution used in the protocol (1/4000=0.00025 sec);
			return new TimeSpan((long)(Math.Round((decimal)resolution * TimeSpan.TicksPerSecond * this.ReadUInt32())));
		}

		/// <summary>
		/// Writes the <see cref="TimeSpan" /> to the next available element of the encoded <see cref="Stream" />.
		/// </summary>
		/// <param name="value">The <see cref="TimeSpan"/> to be written.</param>
		/// <param name="resolution">The resolution of the <see cref="TimeSpan"/> to be encoded.</param>
		public void WriteTimer(TimeSpan value, float resolution)
		{
			// Ceiling rounds any fractional step up, so a span between two resolution steps is
			// written as the next step. Decimal keeps a step such as 0.01 exact.
			WriteUInt32((uint)Math.Ceiling(value.Ticks / ((decimal)resolution * TimeSpan.TicksPerSecond)));
		}

		/// <summary>
		/// Parses an <see cref="TimeSpan"/> from the next available element of the encoded <see cref="Stream" />.
		/// </summary>
		/// <returns>The decoded <see cref="TimeSpan"/>.</returns>
		public TimeSpan ReadWgTime()
		{
			var seconds = this.ReadUInt32();
			var microseconds = this.ReadUInt32();
			// The second word holds microseconds. For example, seconds 2 and microseconds 500000
			// decode as 2.5 s.
			return TimeSpan.FromSeconds(seconds, 0, microseconds);
		}

		/// <summary>
		/// Writes the <see cref="TimeSpan" /> to the next available element of the encoded <see cref="Stream" />.
		/// </summary>
		/// <param name="value">The <see cref="TimeSpan"/> to be written.</param>
		public void WriteWgTime(TimeSpan value)
		{
			// The cast truncates whole seconds. The second word is taken from the millisecond part
			// only, times 1000, so any sub-millisecond part is dropped.
			WriteUInt32((uint)value.TotalSeconds);
			WriteUInt32((uint)(value.Milliseconds * 1000));
		}

		/// <summary>
		/// Parses a <see cref="String"/> from the bytes resulting from the next available elements of the encoded <see cref="Stream" />.
		/// If strings are null terminated - continue parsing until a null is reached, otherwise take all the remaining bytes.
		/// </summary>
		/// <param name="encoding">The encoding to use during the decoding of the <see cref="String"/>.</param>
		/// <returns>The decoded <see cref="String"/>.</returns>
		public string ReadString(Encoding encoding)
		{
			// Prepare the byte array to read into
			var bytes = new byte[_encodedStream.Length - _encodedStream.Position];
			// Reads all the remaining bytes at once; the position is moved back below once the
			// terminator has been found.
			_encodedStream.Read(bytes, 0, bytes.Length);

			// Decode the string
			var decodingEncoding = (Encoding)encoding.Clone();
			// The clone lets the replacement fallback be set without changing the caller's
			// encoding object.
			decodingEncoding.DecoderFallback = new DecoderReplacementFallback(ReplacementCharacter);
			var decodedString = decodingEncoding.GetString(bytes, 0, bytes.Length);

			// Check for null termination
			var nullTerminator = decodedString.IndexOf('\0');
			if (_stringsNullTerminated && nullTerminator >= 0)
			{
				decodedString = decodedString.Substring(0, nullTerminator);
				// Rewinds to just past the terminator, so the next read starts at the following
				// field. The decoder counts the original bytes up to and including the terminator.
				decodingEncoding.GetDecoder().Convert(bytes, 0, bytes.Length, new char[nullTerminator + 1], 0, nullTerminator + 1, true, out var bytesUsed, out _, out _);
				_encodedStream.Position -= (bytes.Length - bytesUsed);
			}

			// Only callers whose encoding uses an exception fallback get an error; all others
			// receive the text with replacement characters in it.
			if (encoding.DecoderFallback is DecoderExceptionFallback && decodedString.Contains(ReplacementCharacter))
			{
				string newMessage = "ReadString failed during parse of {0}. "
							+ "Characters that failed to parse are marked by {1}";
				var messageParams = new string[] {decodedString, ReplacementCharacter};
				throw new DecoderFallbackException(string.Format(newMessage, messageParams));
			}

			return decodedString;
		}

		/// <summary>
		/// Writes the <see cref="string" /> to the next available elements of the encoded <see cref="Stream" />.
		/// If strings are null terminated - append the <see cref="string" /> with \0.
		/// </summary>
		/// <param name="value">The <see cref="string"/> to be written.</param>
		/// <param name="encoding">The encoding to use during the encoding of the <see cref="String"/>.</param>
		public void WriteString(string value, Encoding encoding)
		{
			// Write the value with a null terminator
			var modifiedValue = _stringsNullTerminated ? value + "\0" : value;
			WriteEncodedString(modifiedValue, encoding);
		}

		/// <summary>
		/// Writes the <see cref="string" /> to the next available elements of the encoded <see cref="Stream" />.
		/// If strings are null terminated - append the <see cref="string" /> with \0. But only if its short enough.
		/// </summary>
		/// <param name="value">The <see cref="string"/> to be written.</param>
		/// <param name="encoding">The encoding to use during the encoding of the <see cref="String"/>.</param>
		/// <param name="maxByteCount">The maximum number of bytes to be written.</param>
		public void WriteBoundedString(string value, Encoding encoding, int maxByteCount)
		{
			// Try to write the value with a null terminator if possible
			var modifiedValue = (_stringsNullTerminated && IsSubMaximalString(value, encoding, maxByteCount)) ? value + "\0" : value;
			WriteEncodedString(modifiedValue, encoding);
		}

		private static bool IsSubMaximalString(string value, Encoding encoding, int maxByteCount)
		{
			// Special condition because there will be no room for the null
			return (encoding.GetBytes(value).Length < maxByteCount);
		}

		private void WriteEncodedString(string value, Encoding encoding)
		{
			// Write the string
			var bytes = encoding.GetBytes(value);
			_encodedStream.Write(bytes, 0, bytes.Length);
		}

		/// <summary>
		/// Parses an 16x16 fixed point <see cref="Decimal"/> from the next available element of the encoded <see cref="Stream" />.
		/// </summary>
		/// <returns>The decoded fixed point <see cref="Decimal"/>.</returns>
		public decimal ReadFixed16x16()
		{
			// The 32-bit signed value is divided by 2^16. For example, 0x00018000 (98304) decodes
			// as 1.5.
			return Decimal.Divide(ReadInt32(), Decimal.One * 65536);
		}

		/// <summary>
		/// Writes the fixed point <see cref="Decimal" /> to the next available element of the encoded <see cref="Stream" />.
		/// </summary>
		/// <param name="value">The <see cref="Decimal"/> to be written as a 16x16 fixed point.</param>
		public void WriteFixed16x16(decimal value)
		{
			// The cast to int truncates toward zero and throws OverflowException when the value is
			// outside about ±32768.
			WriteInt32((int)Decimal.Multiply(value, Decimal.One * 65536));
		}

		/// <summary>
		/// Parses a <see cref="Boolean"/> from the next available element of the encoded <see cref="Stream" />.
		/// </summary>
		/// <returns>The decoded <see cref="Boolean"/>.</returns>
		public bool ReadBoolean8()
		{
			if ((this._encodedStream.Length - this._encodedStream.Position) < 1)
			{
				throw new IOException("Stream too short");
			}

			return _encodedStream.ReadByte() != 0;
		}

		/// <summary>
		/// Writes the <see cref="bool" /> to the next available element of the encoded <see cref="Stream" />.
		/// </summary>
		/// <param name="value">The <see cref="bool"/> to be written.</param>
		public void WriteBoolean8(bool value)
		{
			_encodedStream.WriteByte((byte)(value ? 1 : 0));
		}

		/// <summary>
		/// Moves the byte stream from the encoded <see cref="Stream" /> to another <see cref="Stream" />.
		/// </summary>
		/// <param name="stream">The <see cref="Stream"/> to which the bytes will be written.</param>
		/// <param name="byteCount">The number of bytes to move.</param>
		public void MoveBytesTo(Stream stream, int byteCount)
		{
			var bytes = new byte[byteCount];
			// Writes only as many bytes as were actually read, so a short source moves fewer than
			// byteCount bytes.
			var bytesRead = _encodedStream.Read(bytes, 0, byteCount);
			stream.Write(bytes, 0, bytesRead);
		}

		/// <summary>
		/// Determines whether the specified <see cref="System.Object" />, is equal to this instance.
		/// </summary>
		/// <param name="obj">The <see cref="System.Object" /> to compare with this instance.</param>
		/// <returns>
		///   <c>true</c> if the specified <see cref="System.Object" /> is equal to this instance; otherwise, <c>false</c>.
		/// </returns>
		public override bool Equals(object obj)
		{
			var otherDataStream = obj as DataStream;
			if(otherDataStream == null)
			{
				return false;
			}

			if(_orderReversed != otherDataStream._orderReversed
					|| _stringsNullTerminated != otherDataStream._stringsNullTerminated
					|| _encodedStream.Length != otherDataStream._encodedStream.Length)
			{
				return false;
			}

			if(_encodedStream == otherDataStream._encodedStream)
			{
				return true;
			}

			var equal = true;
			// The comparison starts from 0 in both streams; both positions are put back afterwards.
			var position = this._encodedStream.Position;
			var otherPosition = otherDataStream._encodedStream.Position;
			this._encodedStream.Position = 0;
			otherDataStream._encodedStream.Position = 0;
			for(int i = 0; i < _encodedStream.Length; i++)
			{
				if(_encodedStream.ReadByte() != otherDataStream._encodedStream.ReadByte())
				{
					equal = false;
					break;
				}
			}

			// Restore the callers' places in these streams
			this._encodedStream.Position = position;
			otherDataStream._encodedStream.Position = otherPosition;

			return equal;
		}

		/// <summary>
		/// Returns a hash code for this instance.
		/// </summary>
		/// <returns>
		/// A hash code for this instance, suitable for use in hashing algorithms and data structures like a hash table.
		/// </returns>
		public override int GetHashCode()
		{
			// The hash is taken from what Equals checks before the content, so equal instances
			// hash alike.
			return HashCode.Combine(_orderReversed, _stringsNullTerminated, _encodedStream.Length);
		}

		/// <summary>
		/// Parses a number of bytes resulting from the next available elements of the encoded <see cref="Stream" />.
		/// </summary>
		/// <param name="byteCount">The number of bytes to be read and eventually parsed.</param>
		/// <returns>The <see cref="Byte"/> array of the decoded bytes.</returns>
		private byte[] ReadBytes(int byteCount)
		{
			if ((this._encodedStream.Length - this._encodedStream.Position) < byteCount)
			{
				throw new IOException("Stream too short");
			}

			var bytes = new byte[byteCount];
			// The length check above makes sure enough bytes remain, so the Read return value is
			// not checked here.
			_encodedStream.Read(bytes, 0, byteCount);

			if (_orderReversed)
			{
				Array.Reverse(bytes, 0, byteCount);
			}

			return bytes;
		}

		/// <summary>
		/// Write a number of bytes to the next available elements of the encoded <see cref="Stream" />.
		/// </summary>
		/// <param name="bytes">The bytes to be written.</param>
		private void WriteBytes(byte[] bytes)
		{
			if (_orderReversed)
			{
				// Reverses the caller's array in place; this is harmless here because each array
				// is a fresh one from GetBytes.
				Array.Reverse(bytes);
			}

			_encodedStream.Write(bytes, 0, bytes.Length);
		}
	}
}
