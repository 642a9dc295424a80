using System;
using System.Linq;
using System.IO;
using System.Threading;

namespace Obtanix.Utility
{
	/// <summary>
	/// This stream is meant to simulate a connection-like stream.
	/// </summary>
	public class SimulationStream : MemoryStream
	{
		#region Fields
		private long _writePosition;
		private long _readPosition;
		private readonly string _name;
		private bool _closed;
		/// <summary>
		/// Guards both cursors and the base Position, which the reader and writer share and set
		/// before each operation.
		/// </summary>
		private object _positionLock = new object();
		private readonly bool _emptyOnFlush = true;
		#endregion Fields

		#region Constructors
		/// <summary>
		/// Contstructor for class
		/// </summary>
		/// <param name="name">Name of the stream. Used for diagnostics.</param>
		/// <param name="emptyOnFlush">Flag indicating if the stream should be emptied on Flush command.</param>
		public SimulationStream(string name, bool emptyOnFlush)
		{
			_name = name;
			_emptyOnFlush = emptyOnFlush;
		}

		/// <summary>
		/// Contstructor for class. The stream is emptied on Flush command.
		/// </summary>
		public SimulationStream() : this("", true)
		{
		}

		/// <summary>
		/// Contstructor for class
		/// <param name="emptyOnFlush">Flag indicating if the stream should be emptied on Flush command.</param>
		/// </summary>
		public SimulationStream(bool emptyOnFlush) : this("", emptyOnFlush)
		{
		}
		#endregion Contstructors

		#region Public Methods
		/// <summary>
		/// Closes the stream
		/// </summary>
		public override void Close()
		{
			// The flag is set before the pulse, so a woken reader sees it as closed and throws.
			_closed = true;
			lock (_positionLock)
			{
				Monitor.PulseAll(_positionLock);
			}
			base.Close();
		}

		/// <summary>
		/// Returns whether stream is closed
		/// </summary>
		public bool IsClosed => _closed;

		/// <summary>
		/// Writes a byte array to the stream
		/// </summary>
		/// <param name="values">Array of bytes to write.</param>
		public void Write(byte[] values)
		{
			Write(values, 0, values.Length);
		}

		/// <summary>
		/// Writes the byte to the stream
		/// </summary>
		/// <param name="byteValue">Byte to write.</param>
		public override void WriteByte(byte byteValue)
		{
			lock (_positionLock)
			{
				// The single base Position is switched between the write and read cursors, so each
				// operation must run under the lock.
				this.Position = _writePosition;
				base.WriteByte(byteValue);
				_writePosition = this.Position;
				// Wakes one reader blocked in WaitForData.
				Monitor.Pulse(_positionLock);
			}
		}

		/// <summary>
		/// Writes bytes to the stream from a byte array
		/// </summary>
		/// <param name="buffer">Array of bytes to write.</param>
		/// <param name="offset">Offset within the buffer array.</param>
		/// <param name="count">Number of bytes to write.</param>
		public override void Write(byte[] buffer, int offset, int count)
		{
			lock (_positionLock)
			{
				this.Position = _writePosition;
				base.Write(buffer, offset, count);
				_writePosition = this.Position;
				Monitor.Pulse(_positionLock);
			}
		}

		/// <summary>
		/// Reads a byte from the stream
		/// </summary>
		/// <returns>Next byte value.</returns>
		public override int ReadByte()
		{
			lock (_positionLock)
			{
				// Waits while still holding the lock; Monitor.Wait releases it until a writer
				// pulses.
				WaitForData();
				this.Position = _readPosition;
				var retVal = base.ReadByte();
				_readPosition = this.Position;
				return retVal;
			}
		}

		/// <summary>
		/// Read bytes from the stream
		/// </summary>
		/// <param name="buffer">Array to write bytes</param>
		/// <param name="offset">Offset to start placing values into buffer.</param>
		/// <param name="count">Number of bytes to read.</param>
		/// <returns>Number of bytes read.</returns>
		public override int Read(byte[] buffer, int offset, int count)
		{
			lock (_positionLock)
			{
				WaitForData();
				this.Position = _readPosition;
				var retVal = base.Read(buffer, offset, count);
				_readPosition = this.Position;
				return retVal;
			}
		}

		/// <summary>
		/// Blocks until all written bytes have been read.
		/// </summary>
		public void WaitUntilEmpty()
		{
			// Polls without the lock, every 100 ms; Length drops to 0 once every written byte has
			// been read or Flush has reset the cursors.
			while (this.Length > 0)
			{
				Thread.Sleep(100);
			}
		}

		#endregion Public Methods

		#region Private Methods

		/// <summary>
		/// This method waits until there is data to read. If no unread data is available
		/// it waits for a write or for the stream to be closed, and throws if the stream
		/// has been closed.
		/// </summary>
		private void WaitForData()
		{
			if (_writePosition > _readPosition)
			{
				return;
			}

			// There is a single wait with no recheck, so a pulse with no new data, as from Close,
			// continues to the closed check. If that check does not throw, the read returns no
			// data. A stream closed already is not waited on.
			if (!_closed) Monitor.Wait(_positionLock);

			if (_closed)
			{
				throw new IOException("Stream closed");
			}
		}
		#endregion Private Methods

		#region Properties
		/// <summary>
		/// Gets the number of unread bytes.
		/// </summary>
		public override long Length
		{
			get
			{
				lock (_positionLock)
				{
					// Counts only the unread bytes, not the buffer size.
					return (_writePosition - _readPosition);
				}
			}
		}

		/// <summary>
		/// Flushes the stream.
		/// </summary>
		public override void Flush()
		{
			lock (_positionLock)
			{
				// Reset positions so stream gets emptied
				if (_emptyOnFlush)
				{
					// Rewinds both cursors and cuts the buffer, so unread and old bytes are dropped.
					this.Position = 0;
					this.SetLength(0);
					_writePosition = 0;
					_readPosition = 0;
				}
			}
		}
		#endregion Properties
	}
}
