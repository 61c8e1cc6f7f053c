/*
 * Provides a task that runs its work either inline on the caller's thread or on a thread-pool
 * thread, optionally through a scheduler, moving through the states None, Waiting, Working,
 * Completed and End. The work is the virtual OnWork followed by an optional callback, both ANDed
 * into IsSuccess; afterwards DoWork tops progress up to 100 if needed, completes the task and
 * notifies the scheduler. A parent runs or waits on children with ExecuteTask, WaitTaskDone,
 * WaitAll and WaitAny, keeping them in childTasks so that Cancel can reach them, and copies their
 * error details back. Step counters split a parent's progress evenly across several children.
 */
using System;
using System.Threading;
using System.ComponentModel;
using System.Diagnostics;

namespace Syromex.UpgradeWrap.Tasks
{
    public class AsyncTask : BaseAsyncTask, IAsyncTask
    {
        /// <summary>
        /// Called from OnCompleted with this task as its argument, before the base completion
        /// handling runs.
        /// </summary>
        protected internal AsyncCallback asyncCompleted;

        /// <summary>
        /// Optional extra work run after OnWork; its result is ANDed into IsSuccess, so a false
        /// from either fails the task.
        /// </summary>
        private AsyncTaskWorkCallback workCallback;
        protected object workUserState;

        /// <summary>
        /// stepCount is the number of equal progress slices, where zero turns step reporting off;
        /// stepIndex counts finished slices.
        /// </summary>
        int stepCount;
        int stepIndex;

        /// <summary>
        /// Children currently being run or waited on, set only for the length of one Execute or
        /// Wait call, so Cancel can cancel them too.
        /// </summary>
        IAsyncTask[] childTasks;
        IAsyncTaskScheduler scheduler;

        #region Contructor

        public AsyncTask()
        {
        }

        public AsyncTask( Object userState )
        {
            this.userState = userState;
        }

        // compatible AsyncCallback
        public AsyncTask( AsyncCallback callback, Object userState)
        {
            this.userState = userState;
            this.asyncCompleted = callback;
        }

        public AsyncTask( AsyncTaskCompletedEventHandler complete, Object userState)
            : base(complete, userState)
        {
        }

        public AsyncTask( AsyncTaskWorkCallback workCallback, object workUserState)
            : this(workCallback, workUserState, (AsyncTaskCompletedEventHandler)null, null)
        {
        }

        public AsyncTask( AsyncTaskWorkCallback workCallback, object workUserState,
            AsyncTaskCompletedEventHandler complete, object completeUserState )
            : base(complete, completeUserState)
        {
            this.workCallback = workCallback;
            this.workUserState = workUserState;
        }

        public AsyncTask(AsyncTaskWorkCallback workCallback, object workUserState,
            AsyncCallback complete, object completeUserState)
        {
            this.workCallback = workCallback;
            this.workUserState = workUserState;

            this.asyncCompleted = complete;
            this.userState = completeUserState;
        }

        #endregion

        /// <summary>
        /// Returns the task to its not-started state so that Start runs it again; Start on any
        /// other state only waits for completion.
        /// </summary>
        protected void Reset()
        {
            State = AsyncTaskState.None;
            isCompleted = false;
            isCancelled = false;
            status = TaskCompletedStatus.Success;
            lastPercent = 0;
            errorCode = 0;
            errorText = null;
            error = null;
        }

        #region WaitTask

        public override void Cancel()
        {
            // Read into a local first because a running Execute or Wait call clears childTasks in
            // its finally block, possibly on another thread.
            IAsyncTask[] r = childTasks;
            if (r != null)
            {
               foreach (IAsyncTask t in r)
               {
                  t.Cancel();
               }

               childTasks = null;
            }

            base.Cancel();

        }

        protected override void OnCanceling(EventArgs e)
        {
            base.OnCanceling(e);

            // A task cancelled before it started has no DoWork to complete it, so in asynchronous
            // mode DoComplete is run through the delegate's asynchronous invoke, with EndInvoke as
            // the callback that finishes the call.
            if (State == AsyncTaskState.None && !synchronous)
            {
                WaitCallback c = new WaitCallback(DoComplete);
                c.BeginInvoke(null, c.EndInvoke, null);
            }
        }

        private void DoComplete( object state )
        {
            DoComplete();
        }

        public bool WaitTaskDone(IAsyncTask task, int millisecondsTimeout)
        {
            return WaitTaskDone(task, null, millisecondsTimeout);
        }

        public bool WaitTaskDone( IAsyncTask task, IAsyncTask[] childrens )
        {
            return WaitTaskDone(task, childrens, -1);
        }

         /// <summary>
         /// Waits on an already running task, passing its progress into step progress only when
         /// StepCount is positive. Returns false at once if this task is cancelled or task is null
         /// or this task; a timeout of -1 waits without limit. When childrens is given, that array
         /// replaces the single task as the set Cancel reaches.
         /// </summary>
         public bool WaitTaskDone( IAsyncTask task, IAsyncTask[] childrens, int millisecondsTimeout )
        {
            if (!IsCancelled && task != null && task != this)
            {
                if (this.StepCount > 0)
                {
                    // Removing before adding keeps the handler attached exactly once even if it
                    // was already subscribed.
                    task.ProgressChanged -= OnStepProgressChanged;
                    task.ProgressChanged += OnStepProgressChanged;
                }

                if (childrens != null)
                {
                    this.childTasks = childrens;
                }
                else
                {
                    this.childTasks = new IAsyncTask[] { task };
                }

                try
                {
                    bool r = task.WaitDone(millisecondsTimeout);
                    return r;
                }
                finally
                {
                    task.ProgressChanged -= OnStepProgressChanged;

                    // Error details are copied only from a finished child; its cancelled status is
                    // copied too, so a cancelled child marks this task cancelled, but a plain
                    // failure leaves this task's status unchanged.
                    if (task.IsCompleted && task != null)
                    {
                        this.errorCode = task.ErrorCode;
                        this.errorText = task.ErrorText;
                        this.error = task.Error;

                        if (task.IsCancelled)
                        {
                            this.status = task.CompletedStatus;
                            this.isCancelled = task.IsCancelled;
                        }
                    }

                    this.childTasks = null;
                }
            }
            return false;
        }

        public bool WaitTaskDone( IAsyncTask task )
        {
            return WaitTaskDone(task, -1);
        }

        public bool WaitAll( params IAsyncTask[] tasks )
        {
            return WaitAll(tasks, -1);
        }

        public bool WaitAll( IAsyncTask[] tasks, int millisecondsTimeout )
        {
            if (IsCancelled)
            {
                return false;
            }

            childTasks = tasks;

            try
            {
                WaitHandle[] handles = new WaitHandle[tasks.Length];
                int i = 0;
                foreach (IAsyncTask t in tasks)
                {
                    handles[i] = t.AsyncWaitHandle;
                    i++;
                }

                // True only if every task's handle is signaled within the timeout; the handles are
                // collected in the same order as tasks.
                bool r = WaitHandle.WaitAll(handles, millisecondsTimeout, true);
                return r;
            }
            finally
            {
                childTasks = null;
            }
        }

        public IAsyncTask WaitAny( params IAsyncTask[] tasks )
        {
            return this.WaitAny(tasks, -1);
        }

        public IAsyncTask WaitAny( IAsyncTask[] tasks, int millisecondsTimeout )
        {
            if (IsCancelled)
            {
                return null;
            }

            childTasks = tasks;

            try
            {
                WaitHandle[] handles = new WaitHandle[tasks.Length];
                int i = 0;
                foreach (IAsyncTask t in tasks)
                {
                    handles[i] = t.AsyncWaitHandle;
                    i++;
                }

                int r = WaitHandle.WaitAny(handles, millisecondsTimeout, true);

                // WaitHandle.WaitAny returns the index of the signaled handle, or
                // WaitHandle.WaitTimeout when time ran out, in which case null is returned.
                if( r >= 0 && r < tasks.Length && r != WaitHandle.WaitTimeout )
                {
                    return tasks[r];
                }

                return null;
            }
            finally
            {
                childTasks = null;
            }
        }

        #endregion

        #region WorkSupport

        /// <summary>
        /// Only a task in state None actually starts; for any other state this call waits for it
        /// and returns that result. With a scheduler attached, the task is marked Waiting and
        /// handed to the scheduler instead of running here.
        /// </summary>
        public bool Start(bool synchronous, object workUserState)
        {
            if (State == AsyncTaskState.None)
            {
                this.workUserState = workUserState;
                this.synchronous = synchronous;

                if (scheduler != null)
                {
                    State = AsyncTaskState.Waiting;

                    bool r = scheduler.StartSchedule(this);
                    return r;
                }
                else
                {
                    return StartInternal();
                }
            }
            else
            {
                return WaitDone();
            }
        }

        bool StartInternal()
        {
            // Step counters are reset on every run, so a subclass must set StepCount or call
            // IncStepCount inside OnWork, after this point, for step progress to work.
            stepCount = 0;
            stepIndex = 0;
            State = AsyncTaskState.Waiting;

            // Synchronous runs do the work on the calling thread and return the real outcome;
            // asynchronous runs return true as soon as the work is queued, so the outcome must be
            // read after completion.
            if (synchronous)
            {
                DoWork(workUserState);
                return IsSuccessCompleted;
            }
            else
            {
                ThreadPool.QueueUserWorkItem(DoWork, workUserState);
                return true;
            }
        }

        /// <summary>
        /// Attaches a scheduler only to a task that has not started; moving it to Waiting makes a
        /// later plain Start wait instead of running it.
        /// </summary>
        internal bool BeginSchedule(IAsyncTaskScheduler scheduler)
        {
            bool r = (this.State == AsyncTaskState.None);
            if (r)
            {
                this.scheduler = scheduler;
                this.State = AsyncTaskState.Waiting;
            }
            return r;
        }

        public bool Start(bool synchronous)
        {
            return Start(synchronous, workUserState);
        }

        /// <summary>
        /// Seeds the outcome before running. IsSuccess is ANDed, so a false here cannot be undone
        /// by later work, and error details are stored only when isSuccess is false. A cancelled
        /// seed makes DoWork skip the work. On a task already started nothing is seeded and the
        /// call just waits.
        /// </summary>
        public bool StartWithStatus(bool synchronous, bool isSuccess, bool isCancelled, int errorCode, string errorText, Exception error)
        {
            if (State == AsyncTaskState.None)
            {
                this.IsSuccess &= isSuccess;
                this.isCancelled = isCancelled;

                if (!isSuccess)
                {
                    this.errorCode = errorCode;
                    this.errorText = errorText;
                    this.error = error;
                }

                return Start(synchronous);

            }
            else
            {
                return WaitDone();
            }
        }

        public bool Start()
        {
            return Start(false);
        }

        public bool StartByScheduler(IAsyncTaskScheduler scheduler)
        {
            // The && chain reaches StartInternal only for a task still Waiting under this same
            // scheduler.
            return this.State == AsyncTaskState.Waiting && this.scheduler == scheduler && StartInternal();
        }

        public bool ExecuteTask(IAsyncTask task, object workUserState)
        {
            AsyncTask asyncTask = task as AsyncTask;
            if (asyncTask != null && !asyncTask.IsStarted)
            {
                // asyncTask is typed AsyncTask, so this binds to the AsyncTask overload below
                // rather than recursing; any other IAsyncTask, or one already started, is only
                // waited on.
                return this.ExecuteTask(asyncTask, workUserState);
            }
            else
            {
                return this.WaitTaskDone(task);
            }
        }

        public bool ExecuteTask(IAsyncTask task)
        {
            return this.ExecuteTask(task, null);
        }

        public bool ExecuteTask(AsyncTask task)
        {
            // Passes the child's own stored work state along, so it is reused when the child
            // starts.
            return this.ExecuteTask(task, task.WorkUserState);
        }

        public bool ExecuteTask(AsyncTask task, object workUserState)
        {
            if (task != null && task != this && !IsCancelled)
            {
                task.ProgressChanged -= OnStepProgressChanged;
                task.ProgressChanged += OnStepProgressChanged;

                try
                {
                    this.childTasks = new IAsyncTask[] { task };
                    // An already started child is only waited on; otherwise it runs synchronously
                    // here, so this call returns only after the child finished.
                    if (task.IsStarted)
                    {
                        return task.WaitDone();
                    }
                    else if (workUserState != null)
                    {
                        return task.Start(true, workUserState);
                    }
                    else
                    {
                        // With no state given, Start(true) falls back to the child's own stored
                        // work state.
                        return task.Start(true);
                    }
                }
                finally
                {
                    task.ProgressChanged -= OnStepProgressChanged;
                    childTasks = null;

                    // Unlike WaitTaskDone, the child's error fields are copied back
                    // unconditionally, so each executed child overwrites this task's error
                    // details.
                    this.errorCode = task.ErrorCode;
                    this.errorText = task.ErrorText;
                    this.error = task.Error;

                    if (task.IsCancelled)
                    {
                        this.status = task.CompletedStatus;
                        this.isCancelled = task.IsCancelled;
                    }
                }
            }

            return false;
        }

        void DoWork( object workUserState)
        {
            State = AsyncTaskState.Working;
            // Reports 0% once at start, unless progress was already reported or the task was
            // cancelled before running.
            if (!IsCancelled && LastPercent == 0)
            {
                OnProgress(0);
            }

            try
            {
                if (!IsCancelled)
                {
                    // A cancelled task skips both the override and the callback and keeps its
                    // current outcome.
                    IsSuccess &= OnWork(workUserState);
                    if (workCallback != null)
                    {
                        IsSuccess &= workCallback(this, workUserState);
                    }
                }

            }
            catch (Exception e)
            {
                error = e;
                errorText = e.Message;
                
                Trace.WriteLine(errorText);
                Trace.Write(e.StackTrace);

                // An exception marks the task Failed unless it was already Cancelled, which then
                // stays.
                if (status != TaskCompletedStatus.Cancelled)
                {
                    status = TaskCompletedStatus.Failed;
                }
            }
            finally
            {
                // Only a successful, uncancelled, not yet completed task is topped up to 100%; a
                // failed one ends at its last reported percent.
                if (!isCompleted && IsSuccess && LastPercent < 100 && !IsCancelled)
                {
                    OnProgress(100);
                }

                // Order: Completed, then completion is raised, then the scheduler is told, and
                // finally End.
                State = AsyncTaskState.Completed;
                DoComplete();
                OnScheduleCompleted();
                State = AsyncTaskState.End;
            }
        }

        void OnScheduleCompleted()
        {
            IAsyncTaskScheduler scheduler = this.scheduler;
            if (scheduler != null)
            {
                // The field is cleared before notifying, so of the calls from DoWork and
                // OnCompleted only the first reaches the scheduler.
                this.scheduler = null;
                scheduler.OnTaskCompleted(this);
            }
        }

        /// <summary>
        /// Default work does nothing and returns the current IsSuccess; subclasses override it and
        /// return their own success.
        /// </summary>
        protected virtual bool OnWork(object workUserState)
        {
            State = AsyncTaskState.Working;
            return IsSuccess;
        }

        protected override void OnCompleted( AsyncTaskCompletedEventArgs e )
        {
            OnScheduleCompleted();

            State = AsyncTaskState.Completed;
            AsyncCallback a = this.asyncCompleted;
            if ( a != null )
            {
                a(this);
            }

            base.OnCompleted(e);
        }

        #endregion

        #region StepSupport

        public void OnStepProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            ReportStepProgress(e.ProgressPercentage);
        }

        public void OnStepProgressChanged( object sender, IProgressChangedEventArgs e )
        {
            ReportStepProgress(e.ProgressPercentage);
        }

        /// <summary>
        /// Maps a child's percent into the current slice: with stepCount 4, stepIndex 1 and the
        /// child at 50%, (100+50)/4 = 37. Both caps keep the result at or below 100.
        /// </summary>
        public void ReportStepProgress( int percent )
        {
            if (stepCount > 0)
            {
                int p = Math.Min(100, percent);

                p = Math.Min(100, (stepIndex * 100 + p) / stepCount );
                OnProgress(p);
            }
        }

        /// <summary>
        /// Advances to the next slice and reports its start only if that is ahead of the last
        /// percent: stepCount 4 and stepIndex going from 1 to 2 give 200/4 = 50.
        /// </summary>
        public void IncStep()
        {
            if (stepIndex < stepCount)
            {
                ++stepIndex;
                int p = Math.Min(100, (stepIndex * 100) / stepCount );
                if ( p > LastPercent )
                {
                    OnProgress(p);
                }
            }
        }

        public void IncStepCount( int inc )
        {
            // Starting from zero the count first becomes 1, so IncStepCount(2) gives 3, not 2.
            if (stepCount == 0) { stepCount = 1; }

            stepCount += inc;
        }

        public void IncStepCount()
        {
            if (stepCount == 0) { stepCount = 1; }

            stepCount += 1;
        }

        public int StepCount
        {
            get { return stepCount; }
            set { stepCount = value; }
        }

        public int StepIndex
        {
            get { return stepIndex; }
        }

        #endregion

        public object WorkUserState { get { return this.workUserState; } }

        /// <summary>
        /// True once the task left None, including Waiting under a scheduler, so ExecuteTask only
        /// waits on such a task.
        /// </summary>
        public bool IsStarted
        {
            get
            {
                return State != AsyncTaskState.None;
            }
        }

    }


    /// <summary>
    /// Extra work run after OnWork: receives the running task and its work state and returns
    /// whether it succeeded.
    /// </summary>
    public delegate bool AsyncTaskWorkCallback(IAsyncTask task, Object workUserState);
}
