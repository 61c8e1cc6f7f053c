/*
 * How a task ended; every task starts as Success until its work or a cancel changes the status.
 */
namespace Syromex.UpgradeWrap.Tasks
{
    public enum TaskCompletedStatus
    {
        Success,
        Failed,
        Cancelled,
        Timeout
    }
}
