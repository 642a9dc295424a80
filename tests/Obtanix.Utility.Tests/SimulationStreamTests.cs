/*
 * Tests for SimulationStream, an in-memory pipe: writes append bytes, and reads consume them and
 * block while nothing is there. Each blocking test starts a reader thread and waits until it sits
 * in WaitSleepJoin, so that it is known to be blocked before the write or close. Length counts
 * only unread bytes.
 */
using System;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace Obtanix.Utility.Tests
{
	public class SimulationStreamTests
	{
		[Fact]
		public void Read_BlocksUntilAWrite()
		{
			var stream = new SimulationStream();
			var buffer = new byte[10];
			var count = 0;
			var reader = new Thread(() => count = stream.Read(buffer, 0, buffer.Length));
			reader.Start();
			Assert.True(SpinWait.SpinUntil(() => reader.ThreadState == ThreadState.WaitSleepJoin, 5000));

			stream.Write(new byte[] { 1, 2, 3 });
			reader.Join();
			// Read returns the 3 bytes that are available rather than filling the buffer of 10.
			Assert.Equal(3, count);
			stream.WriteByte(4);
			stream.WriteByte(5);
			Assert.Equal(2, stream.Length);
			Assert.Equal(4, stream.ReadByte());
			// Two bytes were written and one was read, which leaves one unread.
			Assert.Equal(1, stream.Length);
		}

		[Fact]
		public void Close_WakesABlockedReaderAndFailsLaterReads()
		{
			var stream = new SimulationStream();
			Exception error = null;
			var reader = new Thread(() => error = Record.Exception(() => stream.ReadByte()));
			reader.Start();
			Assert.True(SpinWait.SpinUntil(() => reader.ThreadState == ThreadState.WaitSleepJoin, 5000));

			stream.Close();
			reader.Join();
			Assert.IsType<IOException>(error);
			Assert.Equal("Stream closed", error.Message);

			error = null;
			// The thread is a background thread, so a read that never returned would not keep the
			// test process alive. Join with a timeout checks that the read returned.
			reader = new Thread(() => error = Record.Exception(() => stream.ReadByte())) { IsBackground = true };
			reader.Start();
			Assert.True(reader.Join(5000));
			Assert.IsType<IOException>(error);
		}

		[Fact]
		public void Flush_EmptiesTheStream()
		{
			var stream = new SimulationStream();
			var buffer = new byte[100];
			stream.Write(Encoding.ASCII.GetBytes("hello world"));
			Assert.Equal(11, stream.Read(buffer, 0, 100));
			stream.Write(Encoding.ASCII.GetBytes("unread"));
			// With the default constructor, Flush discards the unread bytes.
			stream.Flush();
			Assert.Equal(0, stream.Length);

			stream.Write(Encoding.ASCII.GetBytes("hi"));
			Assert.Equal(2, stream.Read(buffer, 0, 100));
			Assert.Equal("hi", Encoding.ASCII.GetString(buffer, 0, 2));
			Assert.Equal(0, stream.Length);
		}

		[Fact]
		public void Flush_KeepsUnreadBytesWhenNotEmptyingOnFlush()
		{
			var stream = new SimulationStream(false);
			stream.Write(new byte[] { 1, 2 });
			stream.Flush();
			Assert.Equal(2, stream.Length);
			Assert.Equal(1, stream.ReadByte());
		}

		[Fact]
		public void WaitUntilEmpty_ReturnsOnceAllIsRead()
		{
			var stream = new SimulationStream();
			stream.Write(new byte[] { 1, 2, 3 });
			Task.Run(() =>
			{
				Thread.Sleep(200);
				stream.Read(new byte[3], 0, 3);
			});
			// WaitUntilEmpty returns only after the task's read, about 200 ms later, has taken all
			// three bytes.
			stream.WaitUntilEmpty();
			Assert.Equal(0, stream.Length);
		}
	}
}
