/*
 * The contract each task exposes: control (Cancel and WaitDone), progress and completion events,
 * and the outcome once done. Because it extends IAsyncResult, a task can also be waited on through
 * AsyncWaitHandle.
 */
using System;
using System.Runtime.InteropServices;

namespace Syromex.UpgradeWrap.Tasks
{
    [ComVisible(false)]
    [Guid(TasksConst.Guid_IAsyncTask)]
    public interface IAsyncTask : IAsyncResult, IDisposable
    {
        void Cancel();
        bool WaitDone();
        bool WaitDone(int millisecondsTimeout);

        event IProgressChangedEventHandler ProgressChanged;
        event AsyncTaskCompletedEventHandler Completed;

        bool IsSuccessCompleted { get; }
        bool IsCancelled { get; }
        TaskCompletedStatus CompletedStatus { get; }
        int ErrorCode { get; }
        string ErrorText { get; }
        Exception Error { get; }
        object Result { get; }
    }
}
