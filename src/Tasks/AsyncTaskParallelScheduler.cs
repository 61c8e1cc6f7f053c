/*
 * Runs queued AsyncTask objects, with at most MaxParallelTaskCount of them in progress at once.
 * Tasks enter the queue through Add or the explicit IAsyncTaskScheduler.StartSchedule.
 * StartSchedule moves them into workingTasks and starts them, and OnTaskCompleted frees a slot and
 * pulls in the next one. The queue, the working list and the counter are shared state guarded by
 * syncRoot, and the queue and list are created on first use.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace Syromex.UpgradeWrap.Tasks
{
    public class AsyncTaskParallelScheduler : IAsyncTaskScheduler
    {
        private object syncRoot = new object();
        private int maxParallelTaskCount;
        private Queue<AsyncTask> taskQueue;
        private List<AsyncTask> workingTasks;
        private int workingTaskCount;
        /// <summary>
        /// Re-entrancy guard. A task started inside the filling loop may report completion on the
        /// same thread, and because lock is reentrant, OnTaskCompleted would otherwise re-enter
        /// that loop from within itself.
        /// </summary>
        private bool isScheduling = false;

        public AsyncTaskParallelScheduler(int maxParallelTaskCount)
        {
            // The constructor does not check the range that the MaxParallelTaskCount setter
            // enforces.
            this.maxParallelTaskCount = maxParallelTaskCount;
        }

        public void Add(AsyncTask task)
        {
            lock (syncRoot)
            {
                // A task whose BeginSchedule returns false is not queued at all.
                if (task.BeginSchedule(this))
                {
                    if (taskQueue == null)
                        taskQueue = new Queue<AsyncTask>();
                    taskQueue.Enqueue(task);
                    StartSchedule();
                }
            }
        }

        /// <summary>
        /// Only tasks still waiting in the queue are removed; a task already in workingTasks keeps
        /// running and keeps its slot. The queue is rebuilt so the remaining tasks keep their
        /// order.
        /// </summary>
        public void Remove(AsyncTask task)
        {
            lock (syncRoot)
            {
                if (taskQueue != null && taskQueue.Count > 0)
                {
                    var items = taskQueue.ToArray();
                    taskQueue.Clear();
                    
                    foreach (var item in items)
                    {
                        if (item != task)
                            taskQueue.Enqueue(item);
                    }
                }
            }
        }

        /// <summary>
        /// Searches running tasks first, then queued ones in queue order, and returns the first
        /// match, or null when nothing matches. Items that are not a T reach pred as null, so pred
        /// must accept null.
        /// </summary>
        public T Find<T>(Predicate<T> pred) where T : AsyncTask
        {
            lock (syncRoot)
            {
                if (workingTasks != null)
                {
                    foreach (var item in workingTasks)
                    {
                        T task = item as T;
                        if (pred(task))
                            return task;
                    }
                }
                if (taskQueue != null)
                {
                    foreach (var item in taskQueue)
                    {
                        T task = item as T;
                        if (pred(task))
                            return task;
                    }
                }
            }
            return null;
        }

        bool IAsyncTaskScheduler.StartSchedule(AsyncTask task)
        {
            lock (syncRoot)
            {
                if (taskQueue == null)
                    taskQueue = new Queue<AsyncTask>();
                // Queues the task only if it is not already waiting, then tries to fill free
                // slots; it reports true in every case.
                if (task != null && !taskQueue.Contains(task))
                    taskQueue.Enqueue(task);
                StartSchedule();
            }
            return true;
        }

        private void StartSchedule()
        {
            if (isScheduling)
                return;

            AsyncTask task;
            lock (syncRoot)
            {
                isScheduling = true;
                try
                {
                    if (workingTasks == null)
                        workingTasks = new List<AsyncTask>();
                    // Example: with a limit of 3, two tasks running and four queued, one task is
                    // dequeued and started, and the loop then stops at 3 running.
                    while (workingTaskCount < maxParallelTaskCount)
                    {
                        task = null;
                        if (taskQueue != null && taskQueue.Count > 0)
                        {
                            task = taskQueue.Dequeue();
                            Interlocked.Increment(ref workingTaskCount);
                            workingTasks.Add(task);
                            // StartByScheduler is called while syncRoot is held. If the task
                            // completes synchronously, the nested StartSchedule returns at the
                            // isScheduling check, and this loop picks up the freed slot itself.
                            task.StartByScheduler(this);
                        }
                        else
                            break;
                    }
                }
                finally
                {
                    isScheduling = false;
                }
            }
        }

        void IAsyncTaskScheduler.OnTaskCompleted(AsyncTask task)
        {
            lock (syncRoot)
            {
                if (workingTasks != null)
                    workingTasks.Remove(task);
                Interlocked.Decrement(ref workingTaskCount);
            }
            // Called after the lock is released, to start the next queued task in the freed slot.
            StartSchedule();
        }

        public int MaxParallelTaskCount
        {
            get { return maxParallelTaskCount; }
            set
            {
                // The accepted range is 1 to 99.
                if (value <= 0 || value >= 100)
                    throw new ArgumentOutOfRangeException("MaxParallelTaskCount");
                if (value != maxParallelTaskCount)
                {
                    Interlocked.Exchange(ref maxParallelTaskCount, value);
                    // Raising the limit starts queued tasks at once. Lowering it stops no running
                    // task; it only keeps new ones from starting until the running count falls
                    // below the new limit.
                    StartSchedule();
                }
            }
        }

        public int WorkingTaskCount
        {
            get { return workingTaskCount; }
        }
    }

}
