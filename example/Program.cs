using System;
using System.IO;
using System.Text;

namespace Obtanix.Utility.Example
{
	/// <summary>
	/// Writes a few values behind a format header into a file, then reads them back and prints them.
	/// </summary>
	public static class Program
	{
		/// <summary>
		/// Entry point.
		/// </summary>
		/// <param name="args">The path of the file to write, then read.</param>
		/// <returns>0 on success, 1 when no path is given.</returns>
		public static int Main(string[] args)
		{
			if (args.Length < 1)
			{
				Console.Error.WriteLine("Usage: Example <file>");
				return 1;
			}

			var header = new FormattedStream(File.Create(args[0]), FormattedStream.FormatTypes.Setting, 1);
			using (var writer = new DataStream(header, true, true))
			{
				writer.WriteInt32(-42);
				writer.WriteUInt16(65000);
				writer.WriteSingle(3.25f);
				writer.WriteBoolean8(true);
				writer.WriteFixed16x16(1.5m);
				writer.WriteString("hello", Encoding.UTF8);
			}

			var formatted = new FormattedStream(File.OpenRead(args[0]));
			using (var reader = new DataStream(formatted, true, true))
			{
				Console.WriteLine($"Format: {formatted.FormatType}, version {formatted.Version}");
				Console.WriteLine($"Int32: {reader.ReadInt32()}");
				Console.WriteLine($"UInt16: {reader.ReadUInt16()}");
				Console.WriteLine($"Single: {reader.ReadSingle()}");
				Console.WriteLine($"Boolean8: {reader.ReadBoolean8()}");
				Console.WriteLine($"Fixed16x16: {reader.ReadFixed16x16()}");
				Console.WriteLine($"String: {reader.ReadString(Encoding.UTF8)}");
			}

			return 0;
		}
	}
}
