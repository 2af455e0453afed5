// Stand-in for the phone's UI thread: MAUI's dispatcher and the synchronization context that the app's
// async handlers continue on. Run runs an action on the calling thread, then what it posts, until every
// async void method it started has finished.
using System.Collections.Concurrent;
using Microsoft.Maui.Dispatching;

namespace GalraRix.Stubs;

public sealed class PhoneLoop : SynchronizationContext, IDispatcher, IDispatcherProvider
{
    readonly BlockingCollection<Action> _queue = [];
    int _running;

    public override void Post(SendOrPostCallback d, object? state) => _queue.Add(() => d(state));

    public override void OperationStarted() => Interlocked.Increment(ref _running);

    public override void OperationCompleted()
    {
        Interlocked.Decrement(ref _running);
        _queue.Add(() => { });
    }

    public void Run(Action action)
    {
        var outer = Current;
        SetSynchronizationContext(this);
        try
        {
            action();
            while (_running > 0 || _queue.Count > 0)
            {
                if (!_queue.TryTake(out var next, TimeSpan.FromSeconds(30)))
                    throw new TimeoutException("The app's handlers did not finish");
                next();
            }
        }
        finally
        {
            SetSynchronizationContext(outer);
        }
    }

    bool IDispatcher.IsDispatchRequired => false;

    bool IDispatcher.Dispatch(Action action)
    {
        _queue.Add(action);
        return true;
    }

    bool IDispatcher.DispatchDelayed(TimeSpan delay, Action action)
    {
        Task.Delay(delay).ContinueWith(_ => _queue.Add(action));
        return true;
    }

    IDispatcherTimer IDispatcher.CreateTimer() => throw new NotSupportedException("The app uses no timer");

    IDispatcher? IDispatcherProvider.GetForCurrentThread() => this;
}
