/*
 * Lifecycle stages of a task, exposed through BaseAsyncTask.State, which only subclasses set.
 */
namespace Syromex.UpgradeWrap.Tasks
{
    public enum AsyncTaskState
    {
        None,
        Waiting,
        Working,
        Completed,
        End
    }
}
