// Stands in for the phone's Xamarin.Forms platform renderer (Xamarin.Forms.Platform.Android): the
// phone's main (UI) thread. One dedicated thread runs a queue of work items; it is the thread's
// SynchronizationContext, so awaits started on it come back to it, as on the phone's Looper.
// Device.BeginInvokeOnMainThread and Device.StartTimer post here.
using System;
using System.Collections.Generic;
using System.Threading;

namespace Xamarin.Forms.Platform.Text
{
    internal sealed class MainThread : SynchronizationContext
    {
        private readonly Queue<(SendOrPostCallback, object)> _queue = new Queue<(SendOrPostCallback, object)>();
        private readonly HashSet<Timer> _timers = new HashSet<Timer>();
        private readonly Thread _thread;
        private int _pending;
        private int _asyncVoid;
        private int _shortTimers;

        /// <summary>Called on the main thread after each work item (the platform's page watch).</summary>
        public Action AfterWorkItem;

        /// <summary>Called with an exception that a work item did not handle.</summary>
        public Action<Exception> Unhandled;

        public MainThread()
        {
            _thread = new Thread(Loop) { IsBackground = true, Name = "Main thread (text platform)" };
            _thread.Start();
        }

        public bool IsCurrent => Thread.CurrentThread == _thread;

        /// <summary>
        /// No queued or running work, no short timer (up to 2 s: debounces, one-shot delays) that has
        /// not fired yet, and no async void method started here still running.
        /// </summary>
        public bool IsIdle(bool ignoreAsyncVoid)
        {
            lock (_queue)
                return _pending == 0 && _shortTimers == 0 && (ignoreAsyncVoid || Volatile.Read(ref _asyncVoid) <= 0);
        }

        public override void Post(SendOrPostCallback d, object state)
        {
            lock (_queue)
            {
                _queue.Enqueue((d, state));
                _pending++;
                Monitor.Pulse(_queue);
            }
        }

        public override void Send(SendOrPostCallback d, object state)
        {
            if (IsCurrent)
            {
                d(state);
                return;
            }
            Exception error = null;
            using (var done = new ManualResetEventSlim())
            {
                Post(_ =>
                {
                    try { d(state); }
                    catch (Exception e) { error = e; }
                    finally { done.Set(); }
                }, null);
                if (!done.Wait(TimeSpan.FromSeconds(60)))
                    throw new TimeoutException("The main thread does not respond");
            }
            if (error != null)
                throw new InvalidOperationException("Main thread work failed: " + error.Message, error);
        }

        public override void OperationStarted() => Interlocked.Increment(ref _asyncVoid);

        public override void OperationCompleted() => Interlocked.Decrement(ref _asyncVoid);

        /// <summary>A new app starts: async void methods still counted belong to the one before.</summary>
        public void ForgetOperations() => Interlocked.Exchange(ref _asyncVoid, 0);

        public override SynchronizationContext CreateCopy() => this;

        /// <summary>Device.StartTimer: the callback runs on the main thread until it returns false.</summary>
        public void StartTimer(TimeSpan interval, Func<bool> callback)
        {
            bool counted = interval <= TimeSpan.FromSeconds(2);
            if (counted)
                lock (_queue) _shortTimers++;
            Timer timer = null;
            timer = new Timer(_ => Post(__ =>
            {
                bool again = false;
                try
                {
                    again = callback();
                }
                finally
                {
                    if (counted)
                    {
                        counted = false;
                        lock (_queue) _shortTimers--;
                    }
                    if (again)
                        timer.Change(interval, Timeout.InfiniteTimeSpan);
                    else
                        lock (_timers) { _timers.Remove(timer); timer.Dispose(); }
                }
            }, null));
            lock (_timers) _timers.Add(timer);
            timer.Change(interval, Timeout.InfiniteTimeSpan);
        }

        private void Loop()
        {
            SetSynchronizationContext(this);
            while (true)
            {
                (SendOrPostCallback d, object state) item;
                lock (_queue)
                {
                    while (_queue.Count == 0)
                        Monitor.Wait(_queue);
                    item = _queue.Dequeue();
                }
                try
                {
                    item.d(item.state);
                }
                catch (Exception e)
                {
                    Unhandled?.Invoke(e);
                }
                try
                {
                    AfterWorkItem?.Invoke();
                }
                catch (Exception e)
                {
                    Unhandled?.Invoke(e);
                }
                lock (_queue) _pending--;
            }
        }
    }
}
