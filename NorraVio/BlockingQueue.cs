/*
 * Bounded producer-consumer queue guarded by a monitor on the inner queue. Enqueue blocks while
 * Count has reached the capacity, and TryDequeue blocks while the queue is empty. Close wakes
 * every waiter, so consumers drain whatever is left and then get false.
 */
using System.Collections.Generic;
using System.Threading;

namespace NorraVio
{
    class BlockingQueue<T>
    {
        private readonly Queue<T> _queue = new Queue<T>();
        private readonly int _size;
        private bool _closing;

        public BlockingQueue(int size = 100)
        {
            _size = size;
        }
        public void Enqueue(T item)
        {
            lock (_queue)
            {
                // This is a loop rather than an if, because after a wake-up another producer may
                // have refilled the queue first.
                while (_queue.Count >= _size)
                {
                    Monitor.Wait(_queue);
                }
                _queue.Enqueue(item);
                if (_queue.Count == 1)
                {
                    Monitor.PulseAll(_queue);
                }
            }
        }
        public bool TryDequeue(out T item)
        {
            lock (_queue)
            {
                while (_queue.Count == 0)
                {
                    if (_closing)
                    {
                        item = default(T);
                        return false;
                    }
                    Monitor.Wait(_queue);
                }
                item = _queue.Dequeue();
                // A Count of size - 1 means this dequeue just freed the first slot of a full queue
                // (for example 256 down to 255), so blocked producers are woken.
                if (_queue.Count == _size - 1)
                {
                    Monitor.PulseAll(_queue);
                }
                return true;
            }
        }
        public void Close()
        {
            lock (_queue)
            {
                _closing = true;
                Monitor.PulseAll(_queue);
            }
        }
    }
}
