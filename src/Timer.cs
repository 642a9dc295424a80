using System;
using System.Threading;

namespace Obtanix.Utility
{
	/// <summary>
	/// Thread/Mutli-Threaded System Timer that has a easier expression without <see cref="Delegate"/>s.
	/// </summary>
	public class Timer : IDisposable
	{
		#region Fields
		private System.Timers.Timer _timer;
		private Action _elapsedAction;
		private Action<Exception> _exceptionAction;
		#endregion Fields

		#region Constructors
		/// <summary>
		/// Initializes a new instance of the <see cref="Timer"/> class.
		/// </summary>
		public Timer(Action elapsedAction, Action<Exception> exceptionAction, SynchronizationContext synchronizationObject)
		{
			_elapsedAction = elapsedAction;
			_timer = new System.Timers.Timer();
			_timer.Elapsed += TimerElapsed;
			// AutoReset defaults to false, so by default the callback runs once per Start.
			_timer.AutoReset = false;

			_exceptionAction = exceptionAction;
			SynchronizingObject = synchronizationObject;
		}
		#endregion Constructors

		#region Methods
		/// <summary>
		/// Performs object cleanup functionaity.
		/// </summary>
		public void Dispose()
		{
			if (_timer != null)
			{
				// Stop runs before the handler is detached, so no new Elapsed event is queued; a
				// callback already posted can still run and sees the null actions.
				Stop();
				_timer.Elapsed -= TimerElapsed;
				_timer.Dispose();
				_timer = null;
				_elapsedAction = null;
				_exceptionAction = null;
			}
		}

		/// <summary>
		/// Starts the <see cref="Timer"/>.
		/// </summary>
		public void Start()
		{
			if (SynchronizingObject == null)
			{
				// The check is made here, not in the constructor, so SynchronizingObject may be
				// set after construction.
				throw new Exception("Synchronizing object cannot be null");
			}

			_timer.Start();
		}

		/// <summary>
		/// Stops the <see cref="Timer"/>.
		/// </summary>
		public void Stop()
		{
			_timer.Stop();
		}

		/// <summary>
		/// Sets up the call from the timer elapsed event to the desired callback.
		/// </summary>
		/// <param name="sender">The event sender.</param>
		/// <param name="e">The event object.</param>
		private void TimerElapsed(object sender, System.Timers.ElapsedEventArgs e)
		{
			// Each elapsed event posts to the context, so the callback runs on that context's
			// thread, not the timer thread.
			SynchronizingObject.Post(delegate(object state)
			{
				try
				{
					_elapsedAction?.Invoke();
				}
				catch (Exception exception)
				{
					// The handler is read once, so a Dispose on another thread cannot null it in between.
					var exceptionAction = _exceptionAction;
					if (exceptionAction == null)
					{
						// With no exception handler, the exception passes unchanged to whatever
						// runs the posted work.
						throw;
					}

					exceptionAction(exception);
				}
			}, null);
		}
		#endregion Methods

		#region Properties
		/// <summary>
		/// Gets a value indicating whether the <see cref="Timer"/> is disposed.
		/// </summary>
		public bool IsDisposed => (_timer == null);

		/// <summary>
		/// Gets a value indicating whether the <see cref="Timer"/> is enabled.
		/// </summary>
		public bool Enabled => _timer.Enabled;

		/// <summary>
		/// Gets or sets the synchronization context of the <see cref="Timer"/>.
		/// </summary>
		public SynchronizationContext SynchronizingObject { get; set; }

		/// <summary>
		/// Gets or sets the interval of the <see cref="Timer"/>.
		/// </summary>
		public double Interval
		{
			get
			{
				return _timer.Interval;
			}

			set
			{
				_timer.Interval = value;
			}
		}

		/// <summary>
		/// Gets or sets a value of the <see cref="Timer"/> indicating if it should auto reset.
		/// </summary>
		public bool AutoReset
		{
			get
			{
				return _timer.AutoReset;
			}

			set
			{
				_timer.AutoReset = value;
			}
		}
		#endregion Properties
	}
}
