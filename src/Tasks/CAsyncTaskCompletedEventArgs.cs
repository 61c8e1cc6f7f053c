/*
 * Carries the outcome of a finished task to completion handlers: the task, its result, a
 * completion status, an error code and text, the exception and the caller's user state. Cancelled
 * is derived from the status at construction. ErrorText falls back to a readable message when no
 * explicit text was given.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading.Tasks;

namespace Syromex.UpgradeWrap.Tasks
{
    [ComVisible(false)]
    [Serializable]
    [Guid(TasksConst.Guid_CAsyncTaskCompletedEventArgs)]
    public class CAsyncTaskCompletedEventArgs : AsyncTaskCompletedEventArgs
    {
        private IAsyncTask task;
        private object result;
        private TaskCompletedStatus status;
        private int errorCode;
        private string errorText;

        public CAsyncTaskCompletedEventArgs(IAsyncTask task, object userState, object result, TaskCompletedStatus status, int errorCode, string errorText, Exception error)
        {
            this.task = task;
            this.result = result;
            this.status = status;
            this.errorCode = errorCode;
            this.errorText = errorText;
            Error = error;
            Cancelled = (status == TaskCompletedStatus.Cancelled);
            UserState = userState;
        }

        /// <summary>
        /// Set from status in the constructor but writable afterwards, so it can later disagree
        /// with Status.
        /// </summary>
        public bool Cancelled { get; set; }
        public Exception Error { get; private set; }
        public object UserState { get; private set; }


        public IAsyncTask Task { get { return task; } }
        public TaskCompletedStatus Status { get { return status; } }

        public object Result { get { return result; } set { result = value; } }
        public int ErrorCode { get { return errorCode; } }
        public string ErrorText
        {
            get
            {
                // Fallback order is: explicit text, then Error.Message, then a word for Timeout,
                // Failed or Cancelled. Any other status returns the null or empty errorText
                // unchanged.
                if (string.IsNullOrEmpty(errorText))
                {
                    if (Error != null)
                        return Error.Message;

                    switch (status)
                    {
                        case TaskCompletedStatus.Timeout:
                            return "Timeout";
                        case TaskCompletedStatus.Failed:
                            return "Error";
                        case TaskCompletedStatus.Cancelled:
                            return "Cancelled";
                    }
                }
                return errorText;
            }
        }

    }
}
