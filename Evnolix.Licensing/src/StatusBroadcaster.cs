/*
 * Sends each published value to every subscribed observer. Subscribing and unsubscribing replace
 * the whole observer array under a lock, so Publish iterates a snapshot without locking, and a
 * change made during publishing only affects later publishes.
 */
namespace Evnolix.Licensing;

internal sealed class StatusBroadcaster<T> : IObservable<T>
{
    private readonly Lock _lock = new();
    private IObserver<T>[] _observers = [];

    public IDisposable Subscribe(IObserver<T> observer)
    {
        ArgumentNullException.ThrowIfNull(observer);
        lock (_lock)
        {
            _observers = [.. _observers, observer];
        }
        return new Subscription(this, observer);
    }

    public void Publish(T value)
    {
        foreach (var observer in Volatile.Read(ref _observers))
        {
            observer.OnNext(value);
        }
    }

    private void Unsubscribe(IObserver<T> observer)
    {
        lock (_lock)
        {
            // Removes every entry that is this same instance, so an observer subscribed twice
            // loses both entries in one dispose.
            _observers = [.. _observers.Where(o => !ReferenceEquals(o, observer))];
        }
    }

    private sealed class Subscription(StatusBroadcaster<T> owner, IObserver<T> observer) : IDisposable
    {
        private int _disposed;

        public void Dispose()
        {
            // The exchange makes repeated Dispose calls unsubscribe only once.
            if (Interlocked.Exchange(ref _disposed, 1) == 0)
            {
                owner.Unsubscribe(observer);
            }
        }
    }
}
