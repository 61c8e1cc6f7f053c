/*
 * Runs one module's upgrade as two child tasks in sequence: a download task and then, only if it
 * succeeds, an install task that reads packages from the download task's directory. Both children
 * run synchronously through the base class's ExecuteTask on the thread executing OnWork. Their
 * progress is rescaled into one 0–100 range, with download covering 0–70 and install covering
 * 70–100. Each child's completion is forwarded to the DownloadCompleted or InstallCompleted event.
 */
using System;

using System.Collections.Generic;

using System.Diagnostics;
using System.Windows.Forms;
using System.ServiceProcess;

using Newtonsoft.Json.Linq;
using Syromex.UpgradeWrap.Helpers;

namespace Syromex.UpgradeWrap.Tasks
{
    class AppUpgradeTask : AsyncTask, Syromex.UpgradeWrap.Tasks.IDownloadInstallTask
    {
        #region IDownloadTask 成员
        #region 字段区
        protected String app_id;
        protected ModuleUpgradeInfo upgradeInfo;
        protected String portPath;
        protected String installArguments;
        protected int downloadTimeOutSec;
        protected bool bDebug;

        #endregion

        /// <summary>
        /// Leaves every field unset; OnWork on such an instance hits the null upgradeInfo, and its
        /// catch turns that into a false result.
        /// </summary>
        public AppUpgradeTask()
        {

        }

        public AppUpgradeTask(String app_id, ModuleUpgradeInfo upgradeInfo, String installArguments,
            String portPath, int downloadTimeOutSec, bool bDebug)
        {
            this.app_id = app_id;
            this.upgradeInfo = upgradeInfo;
            this.portPath = portPath;
            this.installArguments = installArguments;
            this.downloadTimeOutSec = downloadTimeOutSec;
            this.bDebug = bDebug;
        }

        /// <summary>
        /// Hook run before the download; returning false skips both children and makes OnWork
        /// return false, while an exception here is caught like any other.
        /// </summary>
        protected virtual bool OnPreWork()
        {
            return true;
        }

        protected override bool OnWork(object workUserState)
        {
            Trace.WriteLine("begin", "AppUpgradeTask.OnWork");
            bool bOk = false;
            try
            {
                 bOk = OnPreWork();
                if (bOk)
                {
                    Trace.WriteLine("start DownloadTask ", "AppUpgradeTask.OnWork");
                    // Stored on the shared info object because InstallTask reads the arguments
                    // from each info's installArguments, not from this task.
                    upgradeInfo.installArguments = installArguments;
                    // A one-entry map keyed by module id; InstallTask installs every entry of the
                    // map it gets, so here exactly one module is installed.
                    Dictionary<string, ModuleUpgradeInfo> m_id2UpgradeInfo = new Dictionary<string, ModuleUpgradeInfo>();
                    m_id2UpgradeInfo[upgradeInfo.module_id] = upgradeInfo;

                    DownloadTask downloadTask = new DownloadTask(app_id, upgradeInfo.module_id, m_id2UpgradeInfo, downloadTimeOutSec, bDebug, null, null);
                    // These handlers are separate from the OnStepProgressChanged subscription
                    // ExecuteTask adds; that one reports nothing while StepCount is zero, which it
                    // stays here, so these rescaling handlers drive this task's progress.
                    downloadTask.Completed += new AsyncTaskCompletedEventHandler(downloadTask_Completed);
                    downloadTask.ProgressChanged += new IProgressChangedEventHandler(downloadTask_ProgressChanged);
                    // ExecuteTask starts the child synchronously on this thread, copies its error
                    // fields back onto this task and returns its success flag.
                    bOk = ExecuteTask(downloadTask);
                    if (bOk)
                    {
                        Trace.WriteLine("start InstallTask.", "AppUpgradeTask.OnWork");
                        InstallTask installTask = new InstallTask(portPath, downloadTask.DownloadDir, m_id2UpgradeInfo);
                        installTask.ProgressChanged += new IProgressChangedEventHandler(installTask_ProgressChanged);
                        installTask.Completed += new AsyncTaskCompletedEventHandler(installTask_Completed);
                       
                        bOk = ExecuteTask(installTask);

                        
                    }

                }

            }
            catch (System.Exception)
            {
                // Any exception from building or running either child becomes a false result
                // instead of escaping OnWork.
                bOk = false;
            }
            Trace.WriteLine(" end:" + bOk, "AppUpgradeTask.OnWork");
            return bOk;

        }

        void installTask_Completed(object sender, AsyncTaskCompletedEventArgs e)
        {
            AsyncTaskCompletedEventHandler handler = InstallCompleted;
            if (handler != null)
             {
                 handler(sender, e);
             }
        }

        void installTask_ProgressChanged(object sender, IProgressChangedEventArgs e)
        {
            // Maps install progress 0–100 onto 70–100: 50% gives 50*0.3 = 15, plus 70 = 85.
            double progress = e.ProgressPercentage * 0.3;
            int convertValue = Convert.ToInt32(progress);
            convertValue += 70;//30% of share in install
            CancelableProgressChangedEventArgs args = new CancelableProgressChangedEventArgs(convertValue,e.UserState);
            args.Cancel = e.Cancel;
            OnProgress(args);
        }

        void downloadTask_ProgressChanged(object sender, IProgressChangedEventArgs e)
        {
            // Maps download progress onto 0–70; Convert.ToInt32 rounds half to even, so 25% (17.5)
            // becomes 18.
            double progress = e.ProgressPercentage * 0.7;//70% of share in download
            int convertValue = Convert.ToInt32(progress);
            CancelableProgressChangedEventArgs args = new CancelableProgressChangedEventArgs(convertValue, e.UserState);
            args.Cancel = e.Cancel;
            OnProgress(args);
        }

        void downloadTask_Completed(object sender, AsyncTaskCompletedEventArgs e)
        {
            // Forwards the child's completion unchanged, so the sender seen by subscribers is the
            // download task, not this one.
            AsyncTaskCompletedEventHandler handler = DownloadCompleted;
            if (handler != null)
                handler(sender, e);
        }

        public string ModuleId
        {
            get
            {
                return upgradeInfo.module_id;
            }
        }

        public string ModuleVersion
        {
            get
            {
                return upgradeInfo.module_version_name;
            }
        }
        public event IProgressChangedEventHandler DownloadProgressChanged;
        public event AsyncTaskCompletedEventHandler DownloadCompleted;
        public event IProgressChangedEventHandler InstallProgressChanged;
        public event AsyncTaskCompletedEventHandler InstallCompleted;

        #endregion
    }


   
}
