/*
 * Waits on a set of sub-tasks together and completes according to ParallelResult. All waits for
 * every sub-task, while OneSuccess and OneFailure complete on the first sub-task to finish,
 * optionally judged against a designated oneTask. The first finisher is remembered so Result can
 * return its value. Disposing cancels every sub-task.
 */
using System.Collections.Generic;
using System.Linq;

namespace Syromex.UpgradeWrap.Tasks
{
    public class ParallelAsyncTask : AsyncTask, IMultiAsyncTask
    {
        public enum ParallelResult
        {
            /// <summary>
            /// Completes after all sub-tasks, and fails if any one of them did not succeed.
            /// </summary>
            All,
            /// <summary>
            /// Completes on the first finisher. With oneTask set, it succeeds only if that finisher
            /// is oneTask and succeeded.
            /// </summary>
            OneSuccess,
            /// <summary>
            /// Completes on the first finisher. With oneTask set, it succeeds only if that finisher
            /// is not oneTask and succeeded.
            /// </summary>
            OneFailure
        }

        private List<IAsyncTask> tasks;
        private ParallelResult parallelResult;
        private IAsyncTask oneTask;
        private IAsyncTask resultTask = null;

        public ParallelAsyncTask(IAsyncTask[] tasks, ParallelResult parallelResult, IAsyncTask oneTask, AsyncTaskCompletedEventHandler completed, object userState)
            : base(completed, userState)
        {
            if (tasks != null)
                this.tasks = new List<IAsyncTask>(tasks);
            else
                this.tasks = new List<IAsyncTask>();

            this.parallelResult = parallelResult;
            this.oneTask = oneTask;
        }
        protected override void Dispose(bool disposing)
        {
            foreach (var one in tasks)
            {
                one.Cancel();
            }
            // After disposal the list is gone, so Add and Tasks can no longer be used.
            this.tasks = null;

            base.Dispose(disposing);
        }
        public void Add(IAsyncTask task)
        {
            tasks.Add(task);
        }

        protected override bool OnWork(object workUserState)
        {
            return WaitDone();
        }

        public override bool WaitDone(int millisecondsTimeout)
        {
            if (parallelResult == ParallelResult.All)
            {
                bool allDone = WaitAll(tasks.ToArray(), millisecondsTimeout);
                // On timeout nothing is completed here, and the caller gets IsSuccessCompleted as
                // it currently stands.
                if (allDone)
                {
                    foreach (var task in tasks)
                    {
                        if (!task.IsSuccessCompleted) {
                            IsSuccess = false;
                        }
                    }
                    DoComplete();
                }
            }
            else
            {
                var givenTask = WaitAny(tasks.ToArray(), millisecondsTimeout);
                if (givenTask != null)
                {
                    resultTask = givenTask;
                    var succeeded = givenTask.IsSuccessCompleted;
                    // Example: in OneSuccess mode with oneTask = B, if A finishes first and
                    // succeeds, succeeded becomes false and the whole task fails with A's error
                    // details.
                    if (oneTask != null)
                    {
                        if (parallelResult == ParallelResult.OneSuccess)
                            succeeded &= givenTask == oneTask;
                        else
                            succeeded &= givenTask != oneTask;
                    }
                    if (!succeeded && givenTask != null)
                    {
                        errorText = givenTask.ErrorText;
                        errorCode = givenTask.ErrorCode;
                        error = givenTask.Error;
                    }
                    DoComplete(succeeded);
                }
                else if (millisecondsTimeout == -1)
                {
                    // A null finisher under an infinite wait completes the task as failed; a null
                    // under a finite timeout leaves it incomplete.
                    DoComplete(false);
                }
            }
            return IsSuccessCompleted;
        }

        public override object Result
        {
            get
            {
                // The first finisher's result is used only once this task has succeeded. In All
                // mode resultTask stays null, so the base result is returned.
                if (resultTask == null || !IsSuccessCompleted)
                    return base.Result;
                if (resultTask != null)
                    return resultTask.Result;
                return null;
            }
        }

        public IList<IAsyncTask> Tasks
        {
            get { return tasks; }
        }

        IAsyncTask[] IMultiAsyncTask.Tasks
        {
            get { return tasks.ToArray(); }
        }
    }
}
