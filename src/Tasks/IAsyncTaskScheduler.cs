/*
 * Two calls: StartSchedule to run a task, and OnTaskCompleted when a task ends.
 */
namespace Syromex.UpgradeWrap.Tasks
{
    public interface IAsyncTaskScheduler
    {
        bool StartSchedule(AsyncTask task);
        void OnTaskCompleted(AsyncTask task);
    }
}
