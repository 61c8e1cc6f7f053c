/*
 * Progress arguments a handler can write back to: setting Cancel to true makes BaseAsyncTask
 * cancel the task once the handlers return.
 */
using System.Runtime.InteropServices;

namespace Syromex.UpgradeWrap.Tasks
{
    [ComVisible(false)]
    [Guid(TasksConst.Guid_IProgressChangedEventArgs)]
    public interface IProgressChangedEventArgs
    {
        int ProgressPercentage { get; }
        object UserState { get; }
        bool Cancel { get; set; }
    }

    public delegate void IProgressChangedEventHandler(object sender, IProgressChangedEventArgs e);
}
