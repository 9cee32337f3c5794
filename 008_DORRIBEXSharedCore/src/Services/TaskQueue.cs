using System;
using System.Collections.Concurrent;
using System.Threading;
using System.Threading.Tasks;

namespace DORRIBEX.Shared.Core.Services
{
    /// <summary>
    /// Runs queued work one item at a time, in the order queued. A task is taken off the queue
    /// before it runs, so TaskQueueCount inside it counts only the work still waiting.
    /// </summary>
    public class TaskQueue
    {
        private readonly ConcurrentQueue<Func<Task>> _queue = new ConcurrentQueue<Func<Task>>();
        private int _processing;

        public int TaskQueueCount => _queue.Count;

        public void Queue(Func<Task> work)
        {
            _queue.Enqueue(work);
        }

        /// <summary>
        /// Starts draining the queue on the thread pool unless a drain is already running; a
        /// failing task does not stop the ones after it.
        /// </summary>
        public void ProcessBackground()
        {
            if (Interlocked.CompareExchange(ref _processing, 1, 0) != 0)
                return;

            Task.Run(async () =>
            {
                do
                {
                    while (_queue.TryDequeue(out var work))
                    {
                        try
                        {
                            await work().ConfigureAwait(false);
                        }
                        catch (Exception)
                        {
                        }
                    }
                    Interlocked.Exchange(ref _processing, 0);
                }
                // Work queued after the loop emptied but before the flag was cleared is picked up here.
                while (!_queue.IsEmpty && Interlocked.CompareExchange(ref _processing, 1, 0) == 0);
            });
        }
    }
}
