namespace Evritra.VantageService.Utilities.CollectionUtil
{
    using System;
    using System.Collections.Concurrent;

    public sealed class EventDrivenQueue<T> : IDisposable
    {
        private readonly BlockingCollection<T> _items = new BlockingCollection<T>();

        public void Enqueue(T item)
        {
            this._items.Add(item);
        }

        // Hands the next item to onItem as soon as one is queued, or calls onTimeout after timeoutMs without one.
        public bool TryDequeue(Func<T, bool> onItem, Func<bool> onTimeout, int timeoutMs)
        {
            // timeoutMs of -1 waits without end and 0 returns at once; the result is that of
            // whichever callback ran.
            return this._items.TryTake(out var item, timeoutMs) ? onItem(item) : onTimeout();
        }

        public void Dispose()
        {
            // Enqueue or TryDequeue after this throws ObjectDisposedException.
            this._items.Dispose();
        }
    }
}
