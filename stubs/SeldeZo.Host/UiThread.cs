// Stand-in for the phone's UI thread: one thread that runs queued work, the MAUI dispatcher over
// it, and a SynchronizationContext that posts to the same queue and counts the async void handlers
// in flight, so that the host knows when the screen has settled.
using System.Collections.Concurrent;
using Microsoft.Maui.Dispatching;

namespace SeldeZo.Host;

internal sealed class UiThread : SynchronizationContext, IDispatcher, IDispatcherProvider, IDisposable
{
    private readonly BlockingCollection<Action> _queue = new();
    private readonly Thread _thread;
    private int _pending;
    private int _operations;

    public UiThread()
    {
        _thread = new Thread(Loop) { IsBackground = true, Name = "UI" };
        _thread.Start();
    }

    private void Loop()
    {
        SetSynchronizationContext(this);
        DispatcherProvider.SetCurrent(this);
        foreach (var action in _queue.GetConsumingEnumerable())
        {
            try { action(); }
            catch (Exception ex) { Console.Error.WriteLine("UI thread: " + ex); }
            finally { Interlocked.Decrement(ref _pending); }
        }
    }

    /// <summary>No queued work and no async void handler in flight, but for those waiting on an alert.</summary>
    public bool Idle(int waitingOnAlerts) => _pending == 0 && _operations <= waitingOnAlerts;

    private void Enqueue(Action action, bool counted = false)
    {
        if (!counted) Interlocked.Increment(ref _pending);
        if (!_queue.TryAdd(action)) Interlocked.Decrement(ref _pending);
    }

    /// <summary>Runs the function on the UI thread and waits for its result.</summary>
    public T Invoke<T>(Func<T> func)
    {
        var done = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
        Enqueue(() =>
        {
            try { done.SetResult(func()); }
            catch (Exception ex) { done.SetException(ex); }
        });
        return done.Task.GetAwaiter().GetResult();
    }

    public override void Post(SendOrPostCallback d, object? state) => Enqueue(() => d(state));

    public override void Send(SendOrPostCallback d, object? state)
    {
        if (Thread.CurrentThread == _thread) d(state);
        else Invoke(() => { d(state); return 0; });
    }

    public override void OperationStarted() => Interlocked.Increment(ref _operations);

    public override void OperationCompleted() => Interlocked.Decrement(ref _operations);

    public override SynchronizationContext CreateCopy() => this;

    public bool IsDispatchRequired => Thread.CurrentThread != _thread;

    public bool Dispatch(Action action)
    {
        Enqueue(action);
        return true;
    }

    public bool DispatchDelayed(TimeSpan delay, Action action)
    {
        // Counted from now, so the screen is not taken as settled while the delay runs.
        Interlocked.Increment(ref _pending);
        Task.Delay(delay).ContinueWith(_ => Enqueue(action, counted: true));
        return true;
    }

    public IDispatcherTimer CreateTimer() => new Timer(this);

    public IDispatcher? GetForCurrentThread() => Thread.CurrentThread == _thread ? this : null;

    public void Dispose() => _queue.CompleteAdding();

    /// <summary>A dispatcher timer whose ticks run on the UI thread.</summary>
    private sealed class Timer(UiThread ui) : IDispatcherTimer
    {
        private System.Threading.Timer? _timer;

        public TimeSpan Interval { get; set; }
        public bool IsRepeating { get; set; } = true;
        public bool IsRunning => _timer is not null;
        public event EventHandler? Tick;

        public void Start()
        {
            Stop();
            _timer = new System.Threading.Timer(_ => ui.Enqueue(() =>
            {
                if (!IsRepeating) Stop();
                Tick?.Invoke(this, EventArgs.Empty);
            }), null, Interval, IsRepeating ? Interval : Timeout.InfiniteTimeSpan);
        }

        public void Stop()
        {
            _timer?.Dispose();
            _timer = null;
        }
    }
}
