// Part of the phone stand-in: the UI thread. One thread runs a queue of work; await continuations
// and Device.BeginInvokeOnMainThread come back to it, as on a phone.
using System;
using System.Collections.Concurrent;
using System.Threading;
using System.Threading.Tasks;

namespace AndroidStandIn
{
    public class UiThread : SynchronizationContext
    {
        private readonly BlockingCollection<Action> _queue = new BlockingCollection<Action>();
        private readonly Thread _thread;
        private int _pending;

        public UiThread()
        {
            _thread = new Thread(Run) { IsBackground = true, Name = "UI thread" };
            _thread.Start();
        }

        /// <summary>Raised on the UI thread whenever its queue runs empty.</summary>
        public event Action Idle;

        /// <summary>The last unhandled exception of UI work, kept for the screen and tests.</summary>
        public Exception LastError { get; private set; }

        public bool IsCurrent => Thread.CurrentThread == _thread;

        public bool IsBusy => Volatile.Read(ref _pending) > 0;

        public void Post(Action action)
        {
            Interlocked.Increment(ref _pending);
            _queue.Add(action);
        }

        public override void Post(SendOrPostCallback callback, object state) => Post(() => callback(state));

        public override void Send(SendOrPostCallback callback, object state) => Invoke(() => { callback(state); return 0; });

        public T Invoke<T>(Func<T> function)
        {
            if (IsCurrent) return function();
            var completion = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
            Post(() =>
            {
                try { completion.SetResult(function()); }
                catch (Exception ex) { completion.SetException(ex); }
            });
            return completion.Task.GetAwaiter().GetResult();
        }

        public void Invoke(Action action) => Invoke(() => { action(); return 0; });

        private void Run()
        {
            SetSynchronizationContext(this);
            foreach (var action in _queue.GetConsumingEnumerable())
            {
                try
                {
                    action();
                }
                catch (Exception ex)
                {
                    LastError = ex;
                    Phone.Current?.Log("UI thread error: " + ex);
                }
                if (Interlocked.Decrement(ref _pending) == 0)
                {
                    try { Idle?.Invoke(); }
                    catch (Exception ex) { Phone.Current?.Log("UI thread error: " + ex); }
                }
            }
        }
    }
}
