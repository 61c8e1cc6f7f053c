/*
 * Base for the library's tasks. It keeps the status, error details and last progress, and turns
 * one DoComplete call into the Completed event plus a signalled wait handle. Subclasses report
 * through OnProgress and finish with DoComplete. Cancel only marks the task and wakes Sleep, so
 * the work must notice IsCancelled and still complete. syncRoot guards the completed flag, the
 * handler list and the stored arguments, and is also the monitor Sleep waits on.
 */
using System;
using System.Threading;

namespace Syromex.UpgradeWrap.Tasks
{
    public class BaseAsyncTask : IAsyncResult, IDisposable
    {
        private readonly object syncRoot = new object();
        private readonly ManualResetEvent doneEvent = new ManualResetEvent(false);
        /// <summary>
        /// Set once in OnCompleted; when it is non-null, the Completed add accessor calls new
        /// handlers directly instead of storing them.
        /// </summary>
        private AsyncTaskCompletedEventArgs completedArgs;

        protected object userState;
        protected bool synchronous;
        protected bool isCompleted;
        protected bool isCancelled;
        /// <summary>
        /// Starts as Success, so a task that never reports failure or cancel completes as Success.
        /// </summary>
        protected TaskCompletedStatus status = TaskCompletedStatus.Success;
        protected int lastPercent;
        protected int errorCode;
        protected string errorText;
        protected Exception error;
        protected AsyncTaskCompletedEventHandler completed;

        public BaseAsyncTask()
        {
        }

        public BaseAsyncTask(AsyncTaskCompletedEventHandler complete, object userState)
        {
            this.userState = userState;
            if (complete != null)
            {
                // Goes through the add accessor, so a handler passed here follows the same
                // late-subscriber rule.
                Completed += complete;
            }
        }

        public event IProgressChangedEventHandler ProgressChanged;

        public event AsyncTaskCompletedEventHandler Completed
        {
            add
            {
                AsyncTaskCompletedEventArgs args;
                // The check and the subscription share the lock with OnCompleted's store of
                // completedArgs, so a handler is either in the list when the event fires or sees
                // the stored args, never both and never neither.
                lock (syncRoot)
                {
                    args = completedArgs;
                    if (args == null)
                    {
                        completed += value;
                    }
                }
                // Subclasses get a hook on every subscription, before any late handler runs.
                OnHandleCompletedEvent(value);
                if (args != null && value != null)
                {
                    // Invoked outside the lock so the handler can call back into the task; a late
                    // handler is not kept in the list.
                    value(this, args);
                }
            }
            remove
            {
                lock (syncRoot)
                {
                    completed -= value;
                }
            }
        }

        public AsyncTaskState State { get; protected set; }

        public bool IsSuccess
        {
            get { return status == TaskCompletedStatus.Success; }
            set
            {
                // Setting false only turns Success into Failed: Cancelled or Timeout stay, and
                // setting true never restores Success. For example, after Cancel, IsSuccess =
                // false leaves the status Cancelled.
                if (!value && status == TaskCompletedStatus.Success)
                {
                    status = TaskCompletedStatus.Failed;
                }
            }
        }

        public bool IsSuccessCompleted { get { return isCompleted && IsSuccess; } }
        public bool IsCancelled { get { return isCancelled; } }
        public TaskCompletedStatus CompletedStatus { get { return status; } }
        public int LastPercent { get { return lastPercent; } }
        public int ErrorCode { get { return errorCode; } set { errorCode = value; } }
        public string ErrorText { get { return errorText; } set { errorText = value; } }
        public Exception Error { get { return error; } }
        public virtual object Result { get { return null; } }

        public WaitHandle AsyncWaitHandle { get { return doneEvent; } }
        public object AsyncState { get { return userState; } }
        public bool CompletedSynchronously { get { return synchronous; } }
        public bool IsCompleted { get { return isCompleted; } }

        protected void OnProgress(int percent)
        {
            OnProgress(new CancelableProgressChangedEventArgs(percent, userState));
        }

        protected void OnProgress(IProgressChangedEventArgs e)
        {
            // The percent is stored before handlers run, and a handler that sets Cancel on the
            // args cancels the task right after they return.
            lastPercent = e.ProgressPercentage;
            IProgressChangedEventHandler handler = ProgressChanged;
            if (handler != null)
            {
                handler(this, e);
            }
            if (e.Cancel)
            {
                Cancel();
            }
        }

        protected void DoComplete(bool succeeded)
        {
            IsSuccess = succeeded;
            DoComplete();
        }

        protected void DoComplete()
        {
            lock (syncRoot)
            {
                // A second DoComplete returns here, so handlers and the wait handle fire only once
                // even when two threads finish together.
                if (isCompleted)
                {
                    return;
                }
                isCompleted = true;
            }
            // Result is read here through the virtual property. Handlers run before doneEvent is
            // set, so WaitDone returns only after every handler present at completion has
            // finished.
            OnCompleted(new CAsyncTaskCompletedEventArgs(this as IAsyncTask, userState, Result, status, errorCode, errorText, error));
            doneEvent.Set();
        }

        protected virtual void OnCompleted(AsyncTaskCompletedEventArgs e)
        {
            AsyncTaskCompletedEventHandler handler;
            lock (syncRoot)
            {
                completedArgs = e;
                handler = completed;
            }
            if (handler != null)
            {
                handler(this, e);
            }
        }

        protected virtual void OnHandleCompletedEvent(AsyncTaskCompletedEventHandler e)
        {
        }

        protected virtual void OnWaiting(EventArgs e)
        {
        }

        protected virtual void OnCanceling(EventArgs e)
        {
        }

        public virtual void Cancel()
        {
            lock (syncRoot)
            {
                // Cancel after completion does nothing, so a finished task keeps its status.
                if (isCompleted)
                {
                    return;
                }
                isCancelled = true;
                status = TaskCompletedStatus.Cancelled;
                // Wakes any thread blocked in Sleep so a cancelled task stops waiting early.
                Monitor.PulseAll(syncRoot);
            }
            OnCanceling(EventArgs.Empty);
        }

        protected void Sleep(int millisecondsTimeout)
        {
            lock (syncRoot)
            {
                // Checked under the same lock Cancel takes, so a cancel cannot slip in between the
                // check and the wait; Monitor.Wait releases the lock while waiting.
                if (!isCancelled)
                {
                    Monitor.Wait(syncRoot, millisecondsTimeout);
                }
            }
        }

        public bool WaitDone()
        {
            return WaitDone(Timeout.Infinite);
        }

        public virtual bool WaitDone(int millisecondsTimeout)
        {
            OnWaiting(EventArgs.Empty);
            // True only when the task finished in time with Success; a timeout, failure or cancel
            // all give false, and a timeout here does not stop the task.
            return doneEvent.WaitOne(millisecondsTimeout) && IsSuccessCompleted;
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                // After Close, a WaitDone call on the event throws ObjectDisposedException.
                doneEvent.Close();
            }
        }
    }
}
