/*
 * Installs every downloaded package in the given module map one after another on the thread
 * running the task, with the toolkit module id always placed last. For each module it reads the
 * local package path from a parameters file, asks an install service over a socket to run it, and
 * starts the package as a process itself if that request throws. It then waits for the process to
 * exit, raises InstallItemCompleted and sends an install report. While installs run, a timer
 * raises progress by one per second, stopping at 97; afterwards progress jumps to 98 and then 100.
 * The task succeeds only if at least one package produced a process.
 */
using System;
using System.Collections.Generic;

using System.Diagnostics;
using System.Windows.Forms;
using System.ServiceProcess;

using Newtonsoft.Json.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using Syromex.UpgradeWrap.Helpers;
using System.IO;

namespace Syromex.UpgradeWrap.Tasks
{
    class InstallTask : AsyncTask
    {

        private String portPath;
        private String packageDir;
        private Dictionary<string, ModuleUpgradeInfo> m_id2UpgradeInfo;
        /// <summary>
        /// Timer-driven percent; reset to zero at the start of OnWork.
        /// </summary>
        private int cacheProgress;

        [DllImport("shell32.dll", EntryPoint = "SHChangeNotify")]
        public static extern void SHChangeNotify(uint wEventId, uint uFlags, IntPtr dwItem1, IntPtr dwItem2);
        public InstallTask(String portPath, String packageDir, Dictionary<string, ModuleUpgradeInfo> id2UpgradeInfo)
        {
            this.portPath = portPath;
            this.packageDir = packageDir;
            this.m_id2UpgradeInfo = id2UpgradeInfo;
        }
        /// <summary>
        /// Tries to start a named Windows service before installing, but only as an administrator,
        /// pausing 3000 ms after starting it. A tracking event records 0 when the service is
        /// stopped and the user is not an administrator, and 1 when it is not stopped. Any failure,
        /// such as a missing service, is only traced.
        /// </summary>
        private void StartService()
        {
            try
            {
                ServiceController sc = new ServiceController("Syromex InstallAssist");
                if (sc.Status.Equals(ServiceControllerStatus.Stopped))
                {
                    if (OSHelper.IsAdministrator())
                    {
                        sc.Start();
                        Sleep(3000);

                        
                    }
                    else
                    {
                        UpgradeGATracker.Instance.TrackEvent("Update_Behaviour", "ServiceCheck_Install", "0");
                        Trace.WriteLine("user not Is Administrator", "InstallTask.StartService");
                    }
                }
                else
                {
                    UpgradeGATracker.Instance.TrackEvent("Update_Behaviour", "ServiceCheck_Install", "1");
                }
           
            }
            catch (System.Exception)
            {
                Trace.WriteLine("Exception", "InstallTask.StartService");
            }
        }

        protected override bool OnWork(object workUserState)
        {
            bool bOk=false;
            int cnt = m_id2UpgradeInfo.Count;
            OnProgress(0);

            //start InstallAssist Service
             StartService();

            bool bInstallOne = false;

            TimerCallback tcb = new TimerCallback(SimulationProgress);
            cacheProgress = 0;
            // First tick after 1 ms, then every 1000 ms on a thread-pool thread; disposed in
            // finally so the ticks stop when installs end, even if one threw.
            System.Threading.Timer timer = new System.Threading.Timer(tcb, this, 1, 1000);
            ModuleUpgradeInfo toolkitInfo=null;
            try
            {
                foreach (KeyValuePair<string, ModuleUpgradeInfo> kv in m_id2UpgradeInfo)
                {
                    // The toolkit module is held back and installed after all other modules; a
                    // result of 0 means an exact, case-sensitive match.
                    if (String.Compare(kv.Key,"com.syromex.drfonewin.toolkit")==0)
                    {
                        toolkitInfo = kv.Value;
                        continue;
                    }

                    Install(kv.Value,ref bInstallOne);
                }
                            //toolkit need install later
                if (toolkitInfo!=null)
                { Install(toolkitInfo, ref bInstallOne); }
            }
            finally
            {
                timer.Dispose();
            }
            
            // 98 is the ceiling the timer never reaches, so the reported percent only moves
            // forward from here.
            OnProgress(98);
            Sleep(200);

            // One module with a process id is enough; modules that failed leave only their
            // ErrorText behind.
            if (bInstallOne)
            {
                bOk = true;
            }
			
			OnProgress(100);
            return bOk;

        }
        /// <summary>
        /// Installs one package. Failures before a process exists return early, setting ErrorText,
        /// which a later module may overwrite, and leaving bInstallOne unchanged.
        /// </summary>
        private void Install(ModuleUpgradeInfo info,ref bool bInstallOne)
        {
            int pid = 0;
            // Cleared before the parameters file is read and before this module is looked up.
            UpgradeWasHelpers.DownloadParamsDict.Clear();
            string installStartTime;
            string installEndTime;
            String tempPath = Path.Combine(RecordFileHelper.AppIdPath, "UpgradeParams.cfg");
            UpgradeWasHelpers.ReadUpgradeParamsJson(tempPath);
            DownloadParams param = UpgradeWasHelpers.DownloadParamsDict[info.module_id];
            string packagePath = param.LocadPath;
            // Local time as fourteen digits (yyyyMMddHHmmss) with no separators, used as the
            // report's install start.
            installStartTime = DateTime.Now.ToString("yyyyMMddHHmmss"); ;
            if (File.Exists(packagePath))
            {
                FileInfo fInfo = new FileInfo(packagePath);
                // An existing but empty file is treated as a failed download, just like a missing
                // file.
                if (fInfo.Length <= 0)
                {
                    ErrorText = info.module_id + " download size is <= 0";
                    Trace.WriteLine(info.module_id + " download size is <= 0", "InstallTask.Package");
                    return;
                }
            }
            else
            {
                ErrorText = info.module_id + " File not Exists";
                Trace.WriteLine(info.module_id + " File not Exists", "InstallTask.Package");
                return;
            }
            try
            {
                Trace.WriteLine("packagePath = " + packagePath, "InstallTask.Install");
                Trace.WriteLine("info.installArguments = " + info.installArguments, "InstallTask.Install");
                Trace.WriteLine("portPath = " + portPath, "InstallTask.Install");
                // The service returns the installer's process id; any exception falls back to
                // launching the package directly below.
                pid = ClientSocket.RequestService(packagePath, info.installArguments, portPath);
                Trace.WriteLine("dwProcessId = " + pid, "InstallTask.Install");
            }
            catch (Exception e)
            {
                Trace.WriteLine("Service install error:" + e.ToString() + ",it will run package ", "InstallTask.RequestService");
                ErrorText = e.ToString();

                // For a non-administrator, InstallCancelTop is raised with this task's user state
                // and current status and error fields before the fallback launch.
                if (!OSHelper.IsAdministrator())
                {
                    AsyncTaskCompletedEventHandler cancelHandler = InstallCancelTop;
                    if (cancelHandler != null)
                    {
                        AsyncTaskCompletedEventArgs args = new CAsyncTaskCompletedEventArgs(
                            this, userState, true, status,
                            errorCode, errorText, error);
                        cancelHandler(this, args);
                    }
                }
                
                System.Diagnostics.ProcessStartInfo startInfo = new System.Diagnostics.ProcessStartInfo(packagePath);
                startInfo.CreateNoWindow = true;
                startInfo.WindowStyle = System.Diagnostics.ProcessWindowStyle.Normal;
                // Install arguments are passed only when running as administrator; otherwise the
                // package starts with no arguments.
                if (OSHelper.IsAdministrator())
                {
                    startInfo.Arguments = info.installArguments;
                }
                Process process = System.Diagnostics.Process.Start(startInfo);
                OSHelper.SetForegroundWindow(process.MainWindowHandle);
                pid = process.Id;
            }
            if (pid > 0)
            {
                try
                {
                    int ntime = 8;
                    while (true)
                    {
                        // Polls every 100 ms until the process exits; GetProcessById throws once
                        // no process has that id, which the empty catch treats as finished.
                        if (!Process.GetProcessById(pid).HasExited)
                        {
                            ntime--;
                            Sleep(100);
                        }
                        else
                        {
                            break;
                        }
                    }
                }
                catch (System.Exception)
                {

                }
                // The args carry the module's ModuleUpgradeInfo as user state, so subscribers can
                // tell which module finished.
                AsyncTaskCompletedEventHandler itemHandler = InstallItemCompleted;
                if (itemHandler != null)
                {
                    AsyncTaskCompletedEventArgs args = new CAsyncTaskCompletedEventArgs(
                            this, info, true, status,
                            errorCode, errorText, error);
                    itemHandler(this, args);
                }
                bInstallOne = true;
                if (info != null)
                    {
                        if (info.module_id == "com.syromex.drfonewin.toolkit")
                        {
                            RefreshDesktopIcon();
                        }
                    }

                installEndTime = DateTime.Now.ToString("yyyyMMddHHmmss");
                InstallDataReport(installStartTime, installEndTime, param, info.module_id);
            }
            else
            {
                ErrorText = "dwProcessId <= 0";
                Trace.WriteLine(" dwProcessId <= 0", "InstallTask.PerformInstall");
                return;
            }
        }


        public static bool IsAdminUser
        {
            get
            {
                // Checks the current Windows identity against the built-in Administrators role;
                // here it only feeds trace text.
                System.Security.Principal.WindowsIdentity id = System.Security.Principal.WindowsIdentity.GetCurrent();
                System.Security.Principal.WindowsPrincipal principal = new System.Security.Principal.WindowsPrincipal(id);
                return principal.IsInRole(System.Security.Principal.WindowsBuiltInRole.Administrator);
            }
        }
        /// <summary>
        /// 刷新桌面图片
        /// </summary>
        public void RefreshDesktopIcon()
        {
            try
            {
                Trace.WriteLine("Start RefreshDesktopIcon" + IsAdminUser);
                // Calls the shell with no items; the call returns nothing, so only exceptions are
                // traced.
                SHChangeNotify(0x08000000, 0x0000, IntPtr.Zero, IntPtr.Zero);
                Trace.WriteLine("RefreshDesktopIcon Completed" + IsAdminUser);
            }
            catch (Exception ex)
            {
                Trace.WriteLine("RefreshDesktopIcon failed " + ex.Message);
            }
        }
        /// <summary>
        /// Builds and sends an install report. The check-upgrade file at the module's config path
        /// supplies the new version and the report fields. The toolkit module gets the application
        /// folder as its install path; any other module gets an Addins subfolder named by
        /// InstallLoadPath. Any failure is only traced, so reporting never fails an install.
        /// </summary>
        private void InstallDataReport(string installStartTime, string installEndTime, DownloadParams downloadParams, string module_id)
        {
            try
            {
                CheckUpgradeFile readJson = UpgradeWasHelpers.ReadCheckUpgradeFileToJson(downloadParams.Path);
                ReportParams reportParams = new ReportParams();
                reportParams.SetParams(readJson);

                startUpdateParams upParams = new startUpdateParams();
                upParams.CurrentVersion = downloadParams.Version;
                upParams.CfgPath = downloadParams.Path;
                upParams.Lang = "";
                upParams.NewVersion = readJson.version;
                if (module_id == "com.syromex.drfonewin.toolkit")
                {
                    upParams.InstallPath = Application.StartupPath;
                    upParams.ProductName = "DrFone.Toolkit";
                }
                else
                {
                   
                    upParams.InstallPath = Application.StartupPath + "\\Addins\\" + UpgradeWasHelpers.InstallLoadPath(module_id);
                    upParams.ProductName = "DrFone." + UpgradeWasHelpers.InstallLoadPath(module_id);
                }

                reportParams.installStart = installStartTime;
                reportParams.installEnd = installEndTime;
                reportParams.install_params = upParams.toString();
                UpgradeWasHelpers.DataReport(reportParams);
            }
            catch (Exception)
            {
                Trace.WriteLine("Error reporting installation data !", "InstallTask.InstallDataReport");
            }
        }

        private void SimulationProgress(object obj)
        {
            // Runs on timer threads; the percent keeps counting up, but values of 98 and above are
            // never reported, so 97 is the highest this shows.
            cacheProgress++;
            if (cacheProgress < 98)
            {
                OnProgress(cacheProgress);
            }
        }

        /// <summary>
        /// InstallItemCompleted is raised once for each module that produced a process;
        /// InstallCancelTop is raised when a non-administrator's service request throws.
        /// </summary>
        public event AsyncTaskCompletedEventHandler InstallItemCompleted;
        public event AsyncTaskCompletedEventHandler InstallCancelTop;
    }
}
