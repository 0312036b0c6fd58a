/*
 * Wraps a ConcurrentQueue so any thread can enqueue, while Dequeue returns false on an empty queue
 * instead of blocking.
 */
using System.Collections.Concurrent;

namespace DataStructures
{
    public class LockFreeQueue<T>
    {
        private readonly ConcurrentQueue<T> items = new ConcurrentQueue<T>();

        public void Enqueue(T item)
        {
            items.Enqueue(item);
        }

        public bool Dequeue(out T item)
        {
            return items.TryDequeue(out item);
        }
    }
}
