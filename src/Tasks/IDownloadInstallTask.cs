/*
 * A task in two phases, with separate progress and completion events for the download and the
 * install besides the overall ones.
 */
namespace Syromex.UpgradeWrap.Tasks
{
    public interface IDownloadInstallTask : IAsyncTask
    {
        event IProgressChangedEventHandler DownloadProgressChanged;
        event AsyncTaskCompletedEventHandler DownloadCompleted;
        event IProgressChangedEventHandler InstallProgressChanged;
        event AsyncTaskCompletedEventHandler InstallCompleted;
    }
}
