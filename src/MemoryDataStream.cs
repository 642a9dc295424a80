using System.Linq;
using System.IO;



namespace Obtanix.Utility
{
	/// <summary>
	/// Specialization of <see cref="DataStream"/> that uses a <see cref="MemoryStream"/> to store the encoded data.
	/// </summary>
	public class MemoryDataStream : DataStream
	{
		/// <summary>
		/// Constructor used to create a <see cref="MemoryDataStream"/> that is empty.
		/// </summary>
		/// <param name="isLittleEndian">True if the data should be assumed little endian, otherwise, false.</param>
		/// <param name="stringsNullTerminated">True if strings will be assumed to be null terminated, otherwise false.</param>
		public MemoryDataStream(bool isLittleEndian, bool stringsNullTerminated)
			: base(new MemoryStream(), isLittleEndian, stringsNullTerminated)
		{
		}

		/// <summary>
		/// Constructor used to create a <see cref="MemoryDataStream"/> that is empty, but reserves a
		/// given capacity upon creation.
		/// </summary>
		/// <param name="capacity">The initial capacity of the underlying array.</param>
		/// <param name="isLittleEndian">True if the data should be assumed little endian, otherwise, false.</param>
		/// <param name="stringsNullTerminated">True if strings will be assumed to be null terminated, otherwise false.</param>
		public MemoryDataStream(int capacity, bool isLittleEndian, bool stringsNullTerminated)
			: base(new MemoryStream(capacity), isLittleEndian, stringsNullTerminated)
		{
		}

		/// <summary>
		/// Constructor used to create a <see cref="MemoryDataStream"/> from an existing data arrary.
		/// NOTE: The data array is read-only and not expandable.
		/// </summary>
		/// <param name="data">The data byte array.</param>
		/// <param name="isLittleEndian">True if the data should be assumed little endian, otherwise, false.</param>
		/// <param name="stringsNullTerminated">True if strings will be assumed to be null terminated, otherwise false.</param>
		public MemoryDataStream(byte[] data, bool isLittleEndian, bool stringsNullTerminated)
			: base(new MemoryStream(data, false), isLittleEndian, stringsNullTerminated)
		{
		}

		/// <summary>
		/// Access to the underlying enoded data as a byte array.
		/// </summary>
		public byte[] EncodedData => this.MemoryStream.ToArray();

		/// <summary>
		/// Changes the length of the encoded data under the <see cref="MemoryDataStream"/>.
		/// </summary>
		/// <param name="newLength">The desired length of the encoded data in bytes.</param>
		public void SetLength(long newLength)
		{
			// Growing the length fills the new space with zeros. Shrinking it below Position moves
			// the position back to the new end.
			this.MemoryStream.SetLength(newLength);
		}

		/// <summary>
		/// Internal function for easy access to underlying memory stream in its correct format
		/// </summary>
		private MemoryStream MemoryStream => (MemoryStream)this.EncodedStream;
	}
}
