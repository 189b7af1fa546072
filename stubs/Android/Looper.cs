// Stand-in for Android.OS.Looper: the one UI thread. It runs a queue of posted work and delayed work, is the thread's
// SynchronizationContext, gives RxApp.MainThreadScheduler, records uncaught exceptions and can tell when it is idle.
using System;
using System.Collections.Generic;
using System.Reactive.Concurrency;
using System.Reactive.Disposables;
using System.Threading;

namespace Android.OS
{
	public sealed class Looper : Java.Lang.Object
	{
		[ThreadStatic] static Looper current;
		static Looper main;

		readonly object gate = new object();
		readonly Queue<Action> queue = new Queue<Action>();
		readonly SortedList<(DateTime due, long seq), Action> delayed = new SortedList<(DateTime, long), Action>();
		long seq;
		bool running, quit;
		DateTime lastActivity = DateTime.UtcNow;
		readonly Thread thread;

		internal readonly List<Exception> Crashes = new List<Exception>();
		internal readonly IScheduler Scheduler;

		/// <summary>
		/// Null until StartMain runs, whereas Android has the main looper ready before app code
		/// starts.
		/// </summary>
		public static Looper MainLooper => main;
		public static Looper MyLooper() => current;

		Looper()
		{
			Scheduler = new UiScheduler(this);
			thread = new Thread(Loop) { IsBackground = true, Name = "main" };
		}

		// starts the main UI loop and points RxApp.MainThreadScheduler at it
		internal static Looper StartMain()
		{
			var l = new Looper();
			main = l;
			Splat.ModeDetector.OverrideModeDetector(new PhoneMode()); // else a test runner gives ReactiveUI per-thread schedulers
			ReactiveUI.RxApp.MainThreadScheduler = l.Scheduler;
			ReactiveUI.RxApp.TaskpoolScheduler = TaskPoolScheduler.Default; // as on a phone, also under a test runner
			ReactiveUI.AndroidSupport.ViewCommandBinder.Register();
			l.thread.Start();
			return l;
		}

		internal bool IsCurrentThread => current == this;

		internal void Post(Action action) => PostDelayed(action, TimeSpan.Zero);

		internal void PostDelayed(Action action, TimeSpan delay)
		{
			lock (gate)
			{
				if (delay <= TimeSpan.Zero)
					queue.Enqueue(action);
				else
					delayed.Add((DateTime.UtcNow + delay, seq++), action);
				lastActivity = DateTime.UtcNow;
				Monitor.PulseAll(gate);
			}
		}

		// runs the action on the loop (inline when already there) and waits for it
		internal T Run<T>(Func<T> func)
		{
			if (IsCurrentThread)
				return func();
			T result = default;
			Exception error = null;
			using var done = new ManualResetEventSlim();
			Post(() => { try { result = func(); } catch (Exception e) { error = e; } finally { done.Set(); } });
			done.Wait();
			if (error != null)
				throw new AggregateException(error);
			return result;
		}

		internal void Quit() { lock (gate) { quit = true; Monitor.PulseAll(gate); } }

		void Loop()
		{
			current = this;
			SynchronizationContext.SetSynchronizationContext(new UiContext(this));
			while (true)
			{
				Action next = null;
				lock (gate)
				{
					while (next == null)
					{
						if (quit)
							return;
						var now = DateTime.UtcNow;
						if (delayed.Count > 0 && delayed.Keys[0].due <= now)
						{
							queue.Enqueue(delayed.Values[0]);
							delayed.RemoveAt(0);
						}
						if (queue.Count > 0)
							next = queue.Dequeue();
						else
							Monitor.Wait(gate, delayed.Count > 0 ? Clamp(delayed.Keys[0].due - now) : Timeout.InfiniteTimeSpan);
					}
					running = true;
				}
				// An exception from posted work is added to Crashes and the loop goes on, whereas
				// on Android an uncaught exception on the main thread ends the process.
				try { next(); }
				catch (Exception e) { lock (Crashes) Crashes.Add(e); }
				lock (gate) { running = false; lastActivity = DateTime.UtcNow; }
			}
		}

		static TimeSpan Clamp(TimeSpan t) => t < TimeSpan.Zero ? TimeSpan.Zero : t;

		// idle = nothing queued or running, nothing posted for `quiet`, no delayed work due within `quiet`, and !busy()
		internal bool WaitIdle(TimeSpan quiet, TimeSpan max, Func<bool> busy = null)
		{
			var end = DateTime.UtcNow + max;
			while (DateTime.UtcNow < end)
			{
				bool idle;
				lock (gate)
				{
					var now = DateTime.UtcNow;
					idle = queue.Count == 0 && !running && now - lastActivity >= quiet && (delayed.Count == 0 || delayed.Keys[0].due - now > quiet);
				}
				if (idle && (busy == null || !busy()))
					return true;
				Thread.Sleep(10);
			}
			return false;
		}

		sealed class PhoneMode : Splat.IModeDetector
		{
			public bool? InUnitTestRunner() => false;
		}

		sealed class UiContext : SynchronizationContext
		{
			readonly Looper looper;
			public UiContext(Looper looper) { this.looper = looper; }
			public override void Post(SendOrPostCallback d, object state) => looper.Post(() => d(state));
			public override void Send(SendOrPostCallback d, object state) => looper.Run(() => { d(state); return 0; });
			public override SynchronizationContext CreateCopy() => this;
		}

		sealed class UiScheduler : LocalScheduler
		{
			readonly Looper looper;
			public UiScheduler(Looper looper) { this.looper = looper; }

			public override IDisposable Schedule<TState>(TState state, TimeSpan dueTime, Func<IScheduler, TState, IDisposable> action)
			{
				var inner = new SingleAssignmentDisposable();
				var cancel = new BooleanDisposable();
				looper.PostDelayed(() => { if (!cancel.IsDisposed) inner.Disposable = action(this, state); }, dueTime);
				return new CompositeDisposable(cancel, inner);
			}
		}
	}
}
