/*
 * Runs queued sub-tasks one after another inside OnWork and folds their outcomes into this task's
 * success, error and progress. AsyncTask items are started with Start(true) and checked right
 * after, and their Completed events are forwarded to the optional per-item handler. Other
 * IAsyncTask items are waited on through WaitTaskDone. Progress of the current sub-task is scaled
 * into an overall percentage across all sub-tasks.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Diagnostics;

namespace Syromex.UpgradeWrap.Tasks
{
    public class MultiAsyncTask : AsyncTask, IMultiAsyncTask
    {
        private int taskCount = 0;
        private int procCount = 0;
        private Queue<IAsyncTask> tasks;
        private AsyncTaskCompletedEventHandler itemCompleted;

        public MultiAsyncTask(AsyncTaskCompletedEventHandler allComplete, object userState)
            : base(allComplete, userState)
        {
            tasks = new Queue<IAsyncTask>();
        }

        public MultiAsyncTask(AsyncTaskCompletedEventHandler allComplete, AsyncTaskCompletedEventHandler itemCompleted, object userState)
            : base(allComplete, userState)
        {
            this.itemCompleted = itemCompleted;
            tasks = new Queue<IAsyncTask>();
        }

        public void Add(IAsyncTask task)
        {
            // Null tasks are ignored. Tasks added while OnWork is running are still picked up by
            // its loop, which is why procCount can overrun taskCount below.
            if (task != null)
                tasks.Enqueue(task);
        }

        protected override bool OnWork(object workUserState)
        {
            this.taskCount = tasks.Count;
            this.procCount = 0;

            while (tasks.Count > 0)
            {
                try
                {
                    var task = tasks.Dequeue();
                    task.ProgressChanged += OnTaskProgressChanged;

                    AsyncTask asyncTask = task as AsyncTask;
                    if (asyncTask != null)
                    {
                        asyncTask.Completed += OnItemCompleted;
                        asyncTask.Start(true);
                        // Any failing sub-task makes the whole task fail. Error details are
                        // overwritten by each later failure, so the last failure's details are
                        // kept.
                        if (!asyncTask.IsSuccess)
                        {
                            IsSuccess = false;
                            error = asyncTask.Error;
                            errorCode = asyncTask.ErrorCode;
                            ErrorText = asyncTask.ErrorText;
                        }
                    }
                    else if (!WaitTaskDone(task))
                        IsSuccess = false;
                }
                catch (Exception ex)
                {
                    Trace.WriteLine("MultiAsync Task Execute Error: " + ex.ToString());
                    IsSuccess = false;
                    error = ex;
                    ErrorText = ex.Message;
                }
                // The count advances even after an exception, so a failed sub-task still moves
                // progress forward.
                procCount++;
                // Keeps taskCount from falling below procCount when tasks were added during the
                // run.
                if (procCount > taskCount)
                    taskCount = procCount;
            }
            return IsSuccess;
        }

        private void OnTaskProgressChanged(object sender, IProgressChangedEventArgs e) {
            int step = Math.Min(100, e.ProgressPercentage);
            // Example: 4 sub-tasks, 2 finished, current one at 50%, gives (2*100 + 50) / 4 = 62.
            // The step is capped at 100 so one sub-task cannot report more than its share.
            int total = (procCount * 100 + step) / taskCount;
            OnProgress(total);
        }

        protected void OnItemCompleted(object sender, AsyncTaskCompletedEventArgs e)
        {
            var h = itemCompleted;
            if (h != null)
                h(sender, e);
        }

        public IAsyncTask[] Tasks
        {
            get
            {
                // The queue empties as OnWork runs, so this returns only tasks not yet started.
                return tasks.ToArray();
            }
        }
    }
}
