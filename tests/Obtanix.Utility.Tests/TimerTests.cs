/*
 * Tests for Timer driven through TestSynchronizationContext. DoAsyncWork runs posted work on the
 * calling thread, or throws TimeoutException when nothing arrives in time. Each timer is given its
 * elapsed action, an optional exception action and the context.
 */
using System;
using System.Threading;
using Xunit;

namespace Obtanix.Utility.Tests
{
	public class TimerTests
	{
		private static readonly TimeSpan MaxWait = TimeSpan.FromSeconds(5);

		[Fact]
		public void Elapsed_RunsInDoAsyncWork()
		{
			var context = new TestSynchronizationContext();
			var ranOn = -1;
			using (var timer = new Timer(() => ranOn = Thread.CurrentThread.ManagedThreadId, null, context) { Interval = 10 })
			{
				timer.Start();
				context.DoAsyncWork(MaxWait);
			}

			// The elapsed action ran on the test thread, inside DoAsyncWork.
			Assert.Equal(Thread.CurrentThread.ManagedThreadId, ranOn);
		}

		[Fact]
		public void ElapsedException_GoesToTheExceptionActionOrOutOfDoAsyncWork()
		{
			var context = new TestSynchronizationContext();
			Exception caught = null;
			using (var timer = new Timer(() => throw new InvalidOperationException("handled"), e => caught = e, context) { Interval = 10 })
			{
				timer.Start();
				context.DoAsyncWork(MaxWait);
			}

			Assert.Equal("handled", caught.Message);

			using (var timer = new Timer(() => throw new InvalidOperationException("unhandled"), null, context) { Interval = 10 })
			{
				timer.Start();
				// Without an exception action, the error comes out of DoAsyncWork.
				Assert.Equal("unhandled", Assert.Throws<InvalidOperationException>(() => context.DoAsyncWork(MaxWait)).Message);
			}
		}

		[Fact]
		public void Start_WithoutSynchronizingObject_Throws()
		{
			using (var timer = new Timer(() => { }, null, null))
			{
				// Assert.Throws<Exception> requires exactly the base Exception type, not a
				// subclass.
				Assert.Throws<Exception>(() => timer.Start());
			}
		}

		[Fact]
		public void AutoReset_RepeatsUntilDisposed()
		{
			var context = new TestSynchronizationContext();
			var count = 0;
			var timer = new Timer(() => count++, null, context) { Interval = 10, AutoReset = true };
			timer.Start();
			context.DoAsyncWork(MaxWait);
			context.DoAsyncWork(MaxWait);
			Assert.True(count >= 2);

			timer.Dispose();
			var countAtDispose = count;
			// The sleep gives any tick still pending after Dispose time to be posted. DoAsyncWork
			// then times out if no tick was posted.
			Thread.Sleep(100);
			try
			{
				context.DoAsyncWork(TimeSpan.FromMilliseconds(10));
			}
			catch (TimeoutException)
			{
			}

			Assert.Equal(countAtDispose, count);
			Assert.True(timer.IsDisposed);
		}

		[Fact]
		public void DoAsyncWork_WithNothingPosted_TimesOut()
		{
			var context = new TestSynchronizationContext();
			Assert.Throws<TimeoutException>(() => context.DoAsyncWork(TimeSpan.FromMilliseconds(50)));
		}

		[Fact]
		public void Post_FromTheCreatingThread_RunsAtOnce()
		{
			var context = new TestSynchronizationContext();
			var ran = false;
			// Posting from the thread that created the context runs the callback at once.
			context.Post(state => ran = (bool)state, true);
			Assert.True(ran);
		}
	}
}
