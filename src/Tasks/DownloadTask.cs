/*
 * Downloads the modules one after another, each call blocking on the native library. Progress
 * advances one step per module, with the library's own percent inside each step. One timer bounds
 * the whole loop; when it fires, it sets timedOut and calls stop, and Cancel calls stop the same
 * way. The first module with no result or a non-zero Errcode ends the task with that code and
 * message.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Syromex.UpgradeWrap.Helpers;

namespace Syromex.UpgradeWrap.Tasks
{
    /// <summary>
    /// Downloads the packages of the given modules through the native update library, with the
    /// DownloadParams that the query wrote to UpgradeParams.cfg.
    /// </summary>
    class DownloadTask : AsyncTask
    {
        private Dictionary<string, ModuleUpgradeInfo> m_id2UpgradeInfo;
        private int timeoutSec;
        private bool timedOut;
        private string downloadDir;

        public DownloadTask(string appId, string moduleId, Dictionary<string, ModuleUpgradeInfo> id2UpgradeInfo, int timeoutSec, bool bDebug,
            AsyncTaskCompletedEventHandler completed, object userState)
            : base(completed, userState)
        {
            this.m_id2UpgradeInfo = id2UpgradeInfo;
            this.timeoutSec = timeoutSec;
        }

        protected override bool OnWork(object workUserState)
        {
            StepCount = m_id2UpgradeInfo.Count;
            // The delegate is held in a local, and GC.KeepAlive below keeps it reachable until the
            // last native call returns, because the native side holds only a function pointer to
            // it.
            UpgradeWasHelpers.ProgressCallback callback = (progress, contex) => ReportStepProgress((int)progress);
            // Fills DownloadParamsDict from the file the query left; a module id missing from it
            // makes the indexer below throw KeyNotFoundException.
            UpgradeWasHelpers.ReadUpgradeParamsJson(Path.Combine(RecordFileHelper.AppIdPath, "UpgradeParams.cfg"));
            // The due time is passed as a long so a large timeoutSec cannot overflow; 600 gives
            // 600000 ms. Disposing the timer after the loop keeps it from firing later.
            using (new Timer(OnTimeout, null, timeoutSec * 1000L, Timeout.Infinite))
            {
                foreach (var moduleId in m_id2UpgradeInfo.Keys)
                {
                    DownloadResult result = UpgradeWasHelpers.DownloadPackgeSync(UpgradeWasHelpers.DownloadParamsDict[moduleId], callback);
                    Trace.WriteLine(moduleId + " errcode " + (result == null ? "null" : result.Errcode), "DownloadTask.OnWork");
                    // Set before the result check so that a download cut short by the timer ends
                    // as Timeout; the IsSuccess setter will not turn Timeout into Failed.
                    if (timedOut)
                    {
                        status = TaskCompletedStatus.Timeout;
                    }
                    if (result == null || result.Errcode != "0")
                    {
                        if (result != null)
                        {
                            ErrorCode = Convert.ToInt32(result.Errcode);
                            ErrorText = result.Errmsg;
                        }
                        return false;
                    }
                    // Each success overwrites downloadDir, so DownloadDir ends up holding the
                    // folder of the last module.
                    downloadDir = Path.GetDirectoryName(result.Result.Path);
                    // With two modules, for example, each completed step adds 50 to the percent.
                    IncStep();
                }
            }
            GC.KeepAlive(callback);
            return true;
        }

        private void OnTimeout(object state)
        {
            timedOut = true;
            UpgradeWasHelpers.stop();
        }

        protected override void OnCanceling(EventArgs e)
        {
            base.OnCanceling(e);
            UpgradeWasHelpers.stop();
        }

        public string DownloadDir { get { return downloadDir; } }
    }
}
