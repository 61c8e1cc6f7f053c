/*
 * The read-only view that Completed handlers receive. BaseAsyncTask builds it once at completion
 * from the task's status, result and error details, and hands the same instance to handlers added
 * later.
 */
using System;
using System.Runtime.InteropServices;

namespace Syromex.UpgradeWrap.Tasks
{
    [ComVisible(false)]
    [Guid(TasksConst.Guid_AsyncTaskCompletedEventArgs)]
    public interface AsyncTaskCompletedEventArgs
    {
        IAsyncTask Task { get; }
        TaskCompletedStatus Status { get; }
        object Result { get; }
        int ErrorCode { get; }
        string ErrorText { get; }
        Exception Error { get; }
        bool Cancelled { get; }
        object UserState { get; }
    }

    public delegate void AsyncTaskCompletedEventHandler(object sender, AsyncTaskCompletedEventArgs e);
}
