/*
 * A task whose success flag, result and error text are fixed at construction. It starts itself the
 * first time someone waits on it, attaches a completion handler or reads Result, and only while
 * its state is still None.
 */
using System;

namespace Syromex.UpgradeWrap.Tasks
{
    public class DummyAsyncTask : AsyncTask
    {
        private object result;

        public DummyAsyncTask(bool isSuccess, object userState)
        {
            // In this constructor and the last two, the result is the boxed success flag itself,
            // so Result returns true or false.
            this.result = isSuccess;
            this.IsSuccess = isSuccess;
            this.userState = userState;
        }

        public DummyAsyncTask(bool isSuccess, object result, object userState)
        {
            this.result = result;
            this.IsSuccess = isSuccess;
            this.userState = userState;
        }

        public  DummyAsyncTask(bool isSuccess, string errorText, AsyncTaskCompletedEventHandler completed, object userState)
        {
            this.result = isSuccess;
            this.IsSuccess = isSuccess;
            this.errorText = errorText;
            this.userState = userState;
            this.completed += completed;
        }

        public DummyAsyncTask(bool isSuccess, AsyncCallback callback, object userState)
        {
            this.result = isSuccess;
            this.IsSuccess = isSuccess;
            this.userState = userState;
            this.asyncCompleted = callback;
        }

        protected override void OnWaiting(System.EventArgs e)
        {
            base.OnWaiting(e);
            CheckStart();
        }
        protected override void OnHandleCompletedEvent(AsyncTaskCompletedEventHandler e)
        {
            base.OnHandleCompletedEvent(e);
            CheckStart();
        }

        private void CheckStart() {
            if (State == AsyncTaskState.None)
                Start();
        }

        public override object Result
        {
            get
            {
                // Reading Result can therefore start the task as a side effect.
                CheckStart();
                return result;
            }
        }

    }
}
