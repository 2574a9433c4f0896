/*
 * Runs queued tasks per IP address, one at a time and in order for each address, while capping how
 * many run at once across all addresses. RunIPTask finds or creates the IPWorker for an address
 * and hands it the task. Each worker drains its own blocking queue on a dedicated thread, but must
 * take a slot from the semaphore shared by all workers before running anything. Task failures from
 * every worker are re-raised through the static UnhandledException event. Every call to RunIPTask
 * may trigger CheckCleanUp, which disposes workers that have sat idle for more than five minutes.
 */
using AlleRen.Tools;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace AlleRen.Model
{
    public class IPExecutor : IDisposable
    {
        public static event EventHandler<Exception> UnhandledException;
        private readonly Dictionary<string, IPWorker> _workers = new Dictionary<string, IPWorker>();
        private readonly SemaphoreSlim _semaphoreSlim;

        private DateTime _lastCheck;
        /// <summary>
        /// maxThreads is both the initial and the maximum semaphore count. With 4, at most four
        /// tasks run at the same moment, whatever the number of addresses.
        /// </summary>
        public IPExecutor(int maxThreads)
        {
            this._semaphoreSlim = new SemaphoreSlim(maxThreads, maxThreads);
            _lastCheck = DateTime.Now;
        }

        /// <summary>
        /// ipTask must be unstarted, because the worker calls Start on it. Tasks for the same ip
        /// run strictly in the order they were enqueued.
        /// </summary>
        public void RunIPTask(string ip, Task ipTask)
        {
            lock (_workers)
            {
                if (!this._workers.ContainsKey(ip))
                {
                    var newWorker = new IPWorker(_semaphoreSlim);
                    newWorker.UnhandledException += Worker_UnhandledException;
                    this._workers.Add(ip, newWorker);
                }

                this._workers[ip].Enqueue(ipTask);
            }

            CheckCleanUp();
        }

        /// <summary>
        /// Scans at most once every five minutes. TryEnter makes a caller skip the scan instead of
        /// waiting while another thread holds the dictionary. Disposing a worker joins its thread,
        /// so the lock is held until that worker's queued tasks finish, and RunIPTask callers wait
        /// meanwhile.
        /// </summary>
        public void CheckCleanUp()
        {
            TimeSpan span = DateTime.Now - _lastCheck;
            if (span.TotalMinutes > 5)
            {
                if (Monitor.TryEnter(_workers))
                {
                    try
                    {
                        _lastCheck = DateTime.Now;
                        List<string> removeKeys = new List<string>();
                        foreach (KeyValuePair<string, IPWorker> kv in _workers)
                        {
                            if ((DateTime.Now - kv.Value.LastUsed).TotalMinutes > 5)
                            {
                                removeKeys.Add(kv.Key);
                            }
                        }

                        // Keys are collected first, because a Dictionary cannot be modified while
                        // it is being enumerated.
                        foreach (var key in removeKeys)
                        {
                            var worker = _workers[key];
                            _workers.Remove(key);
                            worker.Dispose();
                        }

                        if (removeKeys.Count > 0)
                        {
                            CLog.Instance.Write($"Removed {removeKeys.Count} workers", string.Empty);
                        }

                    }
                    finally
                    {
                        Monitor.Exit(_workers);
                    }
                }
            }
        }

        public void Dispose()
        {
            foreach (var worker in this._workers.Values)
            {
                worker.UnhandledException -= Worker_UnhandledException;
                worker.Dispose();
            }

            this._workers.Clear();
            this._semaphoreSlim.Dispose();
        }

        /// <summary>
        /// Forwards a worker's error with the executor as sender, so subscribers never see the
        /// private IPWorker type.
        /// </summary>
        private void Worker_UnhandledException(object sender, Exception e)
        {
            UnhandledException?.Invoke(this, e);
        }

        private class IPWorker : IDisposable
        {
            public event EventHandler<Exception> UnhandledException;
            public DateTime LastUsed { get; private set; }

            private readonly SemaphoreSlim _semaphoreSlim;
            private readonly BlockingCollection<Task> _queue;
            private readonly Thread _worker;


            public IPWorker(SemaphoreSlim semaphoreSlim)
            {
                this._semaphoreSlim = semaphoreSlim;
                _queue = new BlockingCollection<Task>();
                _worker = new Thread(Work);
                _worker.Start();
            }

            public void Enqueue(Task t)
            {
                _queue.TryAdd(t);
                LastUsed = DateTime.Now;
            }

            /// <summary>
            /// Runs on the worker's own thread until the queue is completed and empty. Because
            /// SyncTaskExecutor runs each task inline, the task's delegate has finished when Start
            /// returns, so its Exception can be checked straight away.
            /// </summary>
            private void Work()
            {
                var taskScheduler = new SyncTaskExecutor();
                try
                {
                    foreach (Task t in this._queue.GetConsumingEnumerable())
                    {
                        // Blocks this worker until one of the shared slots is free. The slot is
                        // returned only after the task and its error report are done.
                        this._semaphoreSlim.Wait();
                        t.Start(taskScheduler);

                        if (t.Exception != null)
                        {
                            // Reports the first inner exception rather than the AggregateException
                            // wrapper whenever one exists.
                            UnhandledException?.Invoke(this, t.Exception.InnerException ?? t.Exception);
                        }

                        this._semaphoreSlim.Release();
                    }
                }
                catch
                {
                    ; // _queue is disposed, ignore exception
                }
            }

            /// <summary>
            /// CompleteAdding lets the consuming loop end once the remaining tasks have run. Join
            /// waits for that before the queue is disposed.
            /// </summary>
            public void Dispose()
            {
                this._queue.CompleteAdding();
                this._worker.Join();

                this._queue?.Dispose();
            }
        }

        /// <summary>
        /// Executes every scheduled task immediately on the calling thread and keeps no queue of
        /// its own, so GetScheduledTasks is always empty.
        /// </summary>
        private class SyncTaskExecutor : TaskScheduler
        {
            public override int MaximumConcurrencyLevel => 1;

            protected override void QueueTask(Task task)
            {
                this.TryExecuteTask(task);
            }

            protected override bool TryExecuteTaskInline(Task task, bool taskWasPreviouslyQueued)
            {
                return this.TryExecuteTask(task);
            }

            protected override IEnumerable<Task> GetScheduledTasks()
            {
                return Array.Empty<Task>();
            }
        }
    }
}
