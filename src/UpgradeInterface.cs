/*
 * Static facade that prepares a per-app client folder, queries upgrade information, and then
 * downloads and installs modules or hands them to the external SharpUpgrade.exe process.
 * OnInitialize must run first: it extracts the embedded resources, stores the app id, sku and
 * language, initialises curl and sets isInit, which the query, download and form methods check.
 * When its task succeeds, OnAsynQueryUpgrade fills moduleId2Info. ForcedUpdate and the update
 * forms read that map through GetModuleUpgradeInfo, which marks modules installed from the record
 * files and from updateingModuleId2Ver. The form methods write DisplayParameters and an
 * upgrade-info file through RecordFileHelper, then start SharpUpgrade.exe with the app id.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Windows.Forms;

using CurlSharp;

using Syromex.UpgradeWrap.Helpers;
using Syromex.UpgradeWrap.Tasks;

using System.Security.Cryptography;
using Syromex.SharpUpgrade;
using System.Diagnostics.CodeAnalysis;

namespace Syromex.UpgradeWrap {
    public static class UpgradeInterface {
        /// <summary>
        /// WebServer options
        /// </summary>
        private static string language = null;
        private static string app_id = null;
        private static string sku = null;

        /// <summary>
        /// Maps module id to upgrade info from the last successful query. It is null before such a
        /// query, is reset at each query start, and its entries are changed in place (isInstalled,
        /// installArguments, module_name).
        /// </summary>
        private static Dictionary<string, ModuleUpgradeInfo> moduleId2Info = null;
        /// <summary>
        /// Names the versioned folder under Client. When that folder is missing, ClientFolder
        /// deletes the whole Client tree so the resources are extracted afresh.
        /// </summary>
        private const string release_version = "1.0.0.23";
        /// <summary>
        /// Set when the last query task did not succeed, and passed to SharpUpgrade.exe through
        /// DisplayParameters.
        /// </summary>
        private static bool bQueryUpgradeError = false;
        private static Dictionary<string, string> moduleId2Name = null;
        /// <summary>
        /// Copied from the query task on success; ShowAutoUpdateForm does nothing while it is
        /// false.
        /// </summary>
        private static bool isAutoUpgrade;
        /// <summary>
        /// LaunchSharpUpgrade options
        /// </summary>
        private static string s_launchModuleId = null;
        /// <summary>
        /// These launch values persist between calls: LaunchSharpUpgrade overwrites them only with
        /// non-empty arguments, while UpdateAutoLaunch overwrites all three.
        /// </summary>
        private static string s_launchAppPath = null;
        private static string s_launchArguments = null;
        /// <summary>
        /// Set to the application base directory in OnInitialize and handed to SharpUpgrade.exe as
        /// killAppPath.
        /// </summary>
        private static string s_KillAppPath = null;

        #region load debug options
        /// <summary>
        /// Turned on by a file named UpgradeDebug in the application base. It makes ResourceRelease
        /// wipe the client folder and is passed on to the tasks and to SharpUpgrade.exe.
        /// </summary>
        private static bool bDebug = false;
        public static int RequestTimeOutSec {
            get { return s_requestTimeOutSec; }
            set { s_requestTimeOutSec = value; }
        }
        public static int DownloadTimeOutSec {
            get { return s_downloadTimeOutSec; }
            set { s_downloadTimeOutSec = value; }
        }
        /// <summary>
        /// failJmpUrl 、 Timeout sec
        /// </summary>
        private static string portPath = Const.rootFolder;
        /// <summary>
        /// Both timeouts go unchanged to the tasks and DisplayParameters; the public setters accept
        /// any value, zero and negatives included.
        /// </summary>
        private static int s_requestTimeOutSec = 30;
        private static int s_downloadTimeOutSec = 500000;
        //client folder
        private static string s_clientFolder = "";
        private static string s_failJmpUrl = "";
        public static string FailJmpUrl {
            get { return s_failJmpUrl; }
            set { s_failJmpUrl = value; }
        }
        private static string s_googleTrackingID = "";
        public static Dictionary<string, string> ModuleId2Name {
            get { return moduleId2Name; }
            set { moduleId2Name = value; }
        }
        #endregion

        /// <summary>
        /// Set only at the end of an OnInitialize where every step succeeded. If any step throws,
        /// it stays false and the guarded methods throw NullReferenceException.
        /// </summary>
        private static bool isInit = false;
        #region Language Option
        /// <summary>
        /// Maps three-letter codes, matched after lowercasing, to culture names, so "CHT" becomes
        /// "zh-TW". Codes that are not listed reach SetLanguage's culture check unchanged.
        /// </summary>
        private static Dictionary<string, string> langugeDict = new Dictionary<string, string> {
            {"eng","en-US"},
            {"enu","en-US"},
            {"chs","zh-CN"},
            {"cht","zh-TW"},
            {"fra","fr-FR"},
            {"deu","de-DE"},
            {"ita","it-IT"},
            {"jpn","ja-JP"},
            {"ptg","pt-PT"},  //Portuguese Brazil
            {"esn","es-ES"},
            {"esp","es-ES"},
            {"esm","es-ES"},//Castilian Spanish
            {"rus","ru-RU"},
            {"nld","nl-NL"},    //Dutch
            {"ara","ar-SA"},
            {"aru","ar-AE"}, //UAE
            {"arg","ar-DZ"}, //Arabic (Algeria)
            {"kor", "ko-KR" }
        };
        #endregion
        /// <summary>
        /// The setter goes through SetLanguage, so assigning "fra" reads back as "fr-FR" and null
        /// reads back as "en-US".
        /// </summary>
        public static string ActiveLanguage {
            get {
                return language;
            }
            set {
                SetLanguage(value);
            }
        }
        #region public method
        /// <summary>
        /// Initialize
        /// </summary>
        /// <param name="language"></param>
        /// <param name="sku"></param>
        public static void OnInitialize (string app_id, string language, string sku, string googleTrackingID) {
            try {
                // Both handlers call Curl.GlobalCleanup, pairing the GlobalInit below when the UI
                // thread exits or an exception goes unhandled.
                Application.ThreadExit += new EventHandler (Application_ThreadExit);
                AppDomain.CurrentDomain.UnhandledException += new UnhandledExceptionEventHandler (CurrentDomain_UnhandledException);
                RecordFileHelper.InitPath (app_id);
                // ClientFolder reads RecordFileHelper.AppIdPath, so it must run after InitPath.
                ClientFolder ();
                //delete old record
                RecordFileHelper.DeleteOldFile ();
                s_KillAppPath = AppDomain.CurrentDomain.SetupInformation.ApplicationBase;
                // bDebug is decided before ResourceRelease, which deletes and re-extracts the
                // client folder in debug mode. ResourceRelease also needs s_clientFolder, which
                // ClientFolder set above.
                if (File.Exists (Path.Combine (s_KillAppPath, "UpgradeDebug"))) {
                    bDebug = true;
                }
                ResourceRelease ();
                CopyNpsFile ();
                UpgradeInterface.app_id = app_id;
                UpgradeInterface.sku = sku;
                s_googleTrackingID = googleTrackingID;
                SetLanguage (language);
                RecordFileHelper.DeleteAllRecord ();
                Curl.GlobalInit (CurlInitFlag.All);
                UpgradeGATracker.Init (googleTrackingID, String.Empty);
                isInit = true;
            } catch (Exception ex) {
                // Failures are only traced. isInit stays false, so the error shows up later as
                // NullReferenceException from the guarded methods, not here.
                Trace.WriteLine ("Exception:" + ex.ToString (), "UpgradeInterface.OnInitialize");
            }
        }

        /// <summary>
        /// Query upgrade info and show UpgradeForm 
        /// </summary>
        /// <param name="moduleId2Ver"></param>
        /// <returns></returns>
        public static bool OnQueryUpgrade (Dictionary<string, string> moduleId2Ver) {
            if (!isInit) {
                throw new NullReferenceException ("OnInitialize must be executed first!");
            }
            // Blocks the calling thread until the asynchronous query finishes, and returns
            // WaitDone's result.
            var task = OnAsynQueryUpgrade (moduleId2Ver);
            // 转同步
            bool result = task.WaitDone ();

            return result;
        }

        /// <summary>
        /// Query update and not show UpgradeForm 
        /// In AsynTaskCompletedEvent sender is IAsynTask,Status is Status in AsynTaskCompletedEventArgs
        /// </summary>
        /// <param name="moduleId2Ver"></param>
        /// <returns></returns>
        public static IAsyncTask OnAsynQueryUpgrade (Dictionary<string, string> moduleId2Ver) {
            if (!isInit) {
                throw new NullReferenceException ("OnInitialize must be executed first!");
            }
            // Clearing the previous results makes module lookups return null until this query
            // succeeds; the set of running forced updates is emptied too.
            moduleId2Info = null;
            bQueryUpgradeError = false;
            updateingModuleId2Ver = new Dictionary<string, string> ();

            // VersionLegalize runs here, so a malformed version throws out of this method before
            // any task starts.
            var queryTask = new WASNewUpgradeTask (app_id, language, sku,
                VersionLegalize (moduleId2Ver), s_requestTimeOutSec, true, true, true);
            // 开始异步
            queryTask.Start ();
            // 查询完后处理
            queryTask.Completed += OnUpgradeQueryTaskCompleted;

            return queryTask;
        }
        #endregion
        #region private method

        private static void SetLanguage (string language) {
            try {
                if (string.IsNullOrEmpty (language)) {
                    language = "en-US";
                } else {
                    // Example: "JPN" lowercases to "jpn" and maps to "ja-JP", which passes the
                    // culture check. A name that the check rejects throws into the catch and falls
                    // back to "en-US".
                    string culture;
                    if (langugeDict.TryGetValue (language.ToLower (), out culture)) {
                        language = culture;
                    }
                    // throws for an unknown culture name
                    CultureInfo.GetCultureInfo (language);
                }
                UpgradeInterface.language = language;
            } catch {
                UpgradeInterface.language = "en-US";
            }
        }

        private static void ClientFolder () {
            s_clientFolder = Path.Combine (Path.Combine (RecordFileHelper.AppIdPath, "Client"), release_version);
            // A missing versioned folder removes the whole Client tree, folders of other versions
            // included. A failed delete is ignored, and ResourceRelease recreates what it needs.
            if (!Directory.Exists (s_clientFolder)) {//If not exist,then del the older.
                try {
                    Directory.Delete (Path.Combine (RecordFileHelper.AppIdPath, "Client"), true);
                } catch (Exception) { }
            }
        }

        private static void Application_ThreadExit (object sender, EventArgs e) {
            Curl.GlobalCleanup ();
        }

        private static void CurrentDomain_UnhandledException (Object sender, UnhandledExceptionEventArgs e) {
            Curl.GlobalCleanup ();
        }
        /// <summary>
        /// .NET http request didn't support version format like a.b.c.d.e,but our web server.Set version.Clone(3) 
        /// If version occur errorwill exception
        /// </summary>
        /// <param name="moduleId2Ver"></param>
        /// <returns></returns>
        private static Dictionary<string, string> VersionLegalize (Dictionary<string, string> moduleId2Ver) {
            Dictionary<string, string> legalizeDict = new Dictionary<string, string> ();
            Version curVer;
            foreach (var moduleId2Version in moduleId2Ver) {
                curVer = new Version (moduleId2Version.Value);
                legalizeDict[moduleId2Version.Key] = curVer.ToString (3);
            }
            return legalizeDict;
        }

        private static void OnUpgradeQueryTaskCompleted (Object sender, AsyncTaskCompletedEventArgs e) {
            if (e.Status == TaskCompletedStatus.Success) {
                var task = sender as WASNewUpgradeTask;
                // On success the module map is read back through RecordFileHelper rather than
                // taken from the task object.
                moduleId2Info = RecordFileHelper.ReadWebModuleUpdatedInfo ();
                isAutoUpgrade = task.IsAutoUpgrade;
            } else {
                // On failure moduleId2Info stays null, so later lookups find nothing, and the
                // error flag is passed to SharpUpgrade.exe.
                bQueryUpgradeError = true;
            }
        }

        /// <summary>
        /// old application don't call OnInitialize will crash
        /// </summary>
        /// <param name="moduleId"></param>
        /// <param name="installArguments"></param>
        /// <returns></returns>
        public static IDownloadInstallTask DownloadInstall (string moduleId, string installArguments) {
            if (!isInit) {
                throw new NullReferenceException ("OnInitialize must be executed first!");
            }
            // Does not consult moduleId2Info or the set of running forced updates; the task starts
            // at once and is returned for the caller to track.
            var task = new DownloadInstallTask (app_id, language,
                sku, moduleId, installArguments, portPath, s_requestTimeOutSec, s_downloadTimeOutSec, bDebug);
            task.Start ();

            return task;
        }

        /// <summary>
        /// It don't show UpgradeForm
        /// </summary>
        /// <param name="moduleId"></param>
        /// <param name="installArguments"></param>
        /// <returns></returns>
        public static IDownloadInstallTask ForcedUpdate (string moduleId, string installArguments) {
            if (!isInit) {
                throw new NullReferenceException ("OnInitialize must be executed first!");
            }
            var upgradeInfo = GetModuleUpgradeInfo (moduleId);
            // Only modules flagged force_upgrade and not yet installed qualify; for anything else
            // null is returned.
            if (upgradeInfo != null && upgradeInfo.force_upgrade != 0 && !upgradeInfo.isInstalled) {
                // Once the module is registered here, GetModuleUpgradeInfo marks it installed. A
                // second ForcedUpdate for the same id then returns null instead of reaching a
                // duplicate Add, and ShowUpdateForm refuses while the set is not empty.
                updateingModuleId2Ver.Add (upgradeInfo.module_id, upgradeInfo.module_version_name);
                AppUpgradeTask task = new AppUpgradeTask (app_id, upgradeInfo, installArguments, portPath, s_downloadTimeOutSec, bDebug);
                task.Completed += upgradeTask_Completed;
                task.Start ();
                return task;
            }
            return null;
        }

        private static Dictionary<string, string> updateingModuleId2Ver = new Dictionary<string, string> ();
        private static void upgradeTask_Completed (Object sender, AsyncTaskCompletedEventArgs e) {
            var task = sender as AppUpgradeTask;
            // The module leaves the running set whatever the outcome. Only a successful run is
            // recorded as force-updated, a record that GetModuleUpgradeInfo later reads to mark
            // the module installed. A failed record write is swallowed.
            if (updateingModuleId2Ver.ContainsKey (task.ModuleId)) {
                updateingModuleId2Ver.Remove (task.ModuleId);
            }
            //write forceUpdate record
            if (e.Status == TaskCompletedStatus.Success) {
                try {
                    RecordFileHelper.WriteModuleForceUpdated (task.ModuleId, task.ModuleVersion);
                } catch (Exception) { };
            }
        }
        /// <summary>
        /// It show UpgradeForm
        /// </summary>
        /// <param name="moduleId"></param>
        /// <param name="installArguments"></param>
        public static bool ShowForcedUpdateForm (string moduleId, string installArguments, string launchModuleId = "", string launchAppPath = "", string launchArguments = "") {
            if (!isInit) {
                throw new NullReferenceException ("OnInitialize must be executed first!");
            }
            var showDict = new Dictionary<string, ModuleUpgradeInfo> ();
            // Reads moduleId2Info directly instead of through GetModuleUpgradeInfo, so neither the
            // update records nor the running set are consulted. Only an isInstalled flag already
            // set on the shared entry stops the form.
            if (moduleId2Info != null && moduleId2Info.ContainsKey (moduleId)) {
                var upgradeInfo = moduleId2Info[moduleId];
                if (upgradeInfo != null && upgradeInfo.force_upgrade != 0 && !upgradeInfo.isInstalled) {
                    upgradeInfo.installArguments = installArguments;
                    showDict[moduleId] = upgradeInfo;
                    // Launches with no owner window and forced set to true, and returns true once
                    // the process has been started.
                    LaunchSharpUpgrade (IntPtr.Zero, showDict, true, launchModuleId, launchAppPath, launchArguments);
                    return true;
                }
            }
            return false;
        }

        public static bool ShowUpdateForm (IntPtr hwnd, Dictionary<string, string> moduleId2Arguments, string launchModuleId = "", string launchAppPath = "", string launchArguments = "") {
            if (!isInit) {
                throw new NullReferenceException ("OnInitialize must be executed first!");
            }
            // While any ForcedUpdate task is still running, the form is not shown and false is
            // returned.
            if (updateingModuleId2Ver.Count > 0) {
                Trace.WriteLine ("has Force Update runing it will return ", "UpgradeInterface.ShowUpdateForm");
                return false;
            }
            // isShow is true, so SharpUpgrade.exe starts even when none of the requested modules
            // has upgrade info.
            ShowUpdateForm (hwnd, moduleId2Arguments, true, launchModuleId, launchAppPath, launchArguments);
            return true;
        }

        private static void AddModuleName (ref Dictionary<string, ModuleUpgradeInfo> upgradeDict) {
            // Writes the names onto the ModuleUpgradeInfo objects, which are the same instances
            // held in moduleId2Info. A missing name or a null map is only traced.
            if (moduleId2Name != null) {
                foreach (var item in upgradeDict) {
                    if (moduleId2Name.ContainsKey (item.Key)) {
                        item.Value.module_name = moduleId2Name[item.Key];
                    } else {
                        Trace.WriteLine ("not find ModuleName " + item.Key, "UpgradeInterface.AddModuleName");
                    }
                }
            } else {
                Trace.WriteLine ("moduleId2Name is null", "UpgradeInterface.AddModuleName");
            }
        }

        /// <summary>
        /// Show UpgradeForm 
        /// </summary>
        private static void LaunchSharpUpgrade (IntPtr hwnd, Dictionary<string, ModuleUpgradeInfo> upgradeDict, bool isforced, string launchModuleId, string launchAppPath, string launchArguments) {
            //web options
            if (!string.IsNullOrEmpty (launchModuleId)) {
                // Empty arguments keep the stored values: a path set by UpdateAutoLaunch survives
                // a later call that passes "", so this method can replace a value but never clear
                // it.
                s_launchModuleId = launchModuleId;
            }
            if (!string.IsNullOrEmpty (launchAppPath)) {
                s_launchAppPath = launchAppPath;
            }
            if (!string.IsNullOrEmpty (launchArguments)) {
                s_launchArguments = launchArguments;
            }
            AddModuleName (ref upgradeDict);

            //request page should be show with parameters
            var param = new DisplayParameters ();
            param.hwnd = (int) hwnd;
            // The selected modules go into a file whose path is carried in the parameters. Both
            // this file and the parameter record are written before Process.Start.
            param.upgradeInfoPath = RecordFileHelper.WriteWebModuleUpdatedInfoArg (upgradeDict);
            param.portPath = portPath;
            param.language = language;
            param.forced = isforced;

            param.launchAppPath = s_launchAppPath;
            param.launchArguments = s_launchArguments;
            param.launchModuleId = s_launchModuleId;

            param.appid = app_id;
            //option
            param.bQueryUpgradeError = bQueryUpgradeError;
            param.downloadTimeOutSec = s_downloadTimeOutSec;
            param.bDebug = bDebug;
            param.failJmpUrl = s_failJmpUrl;
            param.googleTrackingID = s_googleTrackingID;
            param.killAppPath = s_KillAppPath;
            RecordFileHelper.WriteDisplayParameters (param);
            ProcessStartInfo processinfo = new ProcessStartInfo (Path.Combine (s_clientFolder, "SharpUpgrade.exe"));
            processinfo.CreateNoWindow = true;
            processinfo.WindowStyle = ProcessWindowStyle.Normal;
            // Only the app id goes on the command line; all other settings are in the records
            // written above.
            processinfo.Arguments = app_id;

            Process.Start(processinfo);
        }

        /// <summary>
        /// If Dict.Count==0 it don't show,true is show and foriced
        /// </summary>
        /// <param name="hwnd"></param>
        /// <param name="moduleId2Arguments"></param>
        /// <param name="isShow"></param>
        private static bool ShowUpdateForm (IntPtr hwnd, Dictionary<string, string> moduleId2Arguments, bool isShow, string launchModuleId, string launchAppPath, string launchArguments) {
            Dictionary<string, ModuleUpgradeInfo> showDict = new Dictionary<string, ModuleUpgradeInfo> ();
            ModuleUpgradeInfo upgradeInfo;
            foreach (var item in moduleId2Arguments) {
                // Modules without upgrade info, such as those requested before a successful query,
                // are left out. The caller's arguments are written onto the shared entry.
                upgradeInfo = GetModuleUpgradeInfo (item.Key);
                if (upgradeInfo != null) {
                    upgradeInfo.installArguments = item.Value;
                    showDict[item.Key] = upgradeInfo;
                }
            }
            // With isShow false, as from ShowAutoUpdateForm, nothing launches and false is
            // returned when no requested module has info.
            if (isShow || showDict.Count > 0) {
                LaunchSharpUpgrade (hwnd, showDict, false, launchModuleId, launchAppPath, launchArguments);
                return true;
            }
            return false;
        }

        /// <summary>
        /// AutoUpgrade It will show updateform when version has update
        /// </summary>
        /// <param name="hwnd"></param>
        /// <param name="moduleId2Arguments"></param>
        /// <returns></returns>
        public static void ShowAutoUpdateForm (IntPtr hwnd, Dictionary<string, string> moduleId2Arguments, string launchModuleId = "", string launchAppPath = "", string launchArguments = "") {
            if (!isInit) {
                throw new NullReferenceException ("OnInitialize must be executed first!");
            }
            // Needs the last query to have set isAutoUpgrade and AutoPopUpRecord(false) to return
            // false. AutoPopUpRecord(true) is called only when a launch actually happened.
            if (isAutoUpgrade && !RecordFileHelper.AutoPopUpRecord (false)) {
                if (ShowUpdateForm (hwnd, moduleId2Arguments, false, launchModuleId, launchAppPath, launchArguments)) {
                    RecordFileHelper.AutoPopUpRecord (true);
                }
            }
        }

        private static ModuleUpgradeInfo GetModuleUpgradeInfo (string moduleId) {
            ModuleUpgradeInfo upgradeInfo = null;
            if (moduleId2Info != null && moduleId2Info.ContainsKey (moduleId)) {
                // Returns the shared entry itself, so the isInstalled flags set below stay in
                // moduleId2Info; this method never sets one back to false.
                upgradeInfo = moduleId2Info[moduleId];
                if (updateingModuleId2Ver.ContainsKey (moduleId)) {
                    Trace.WriteLine (moduleId + " in updateingModuleId2Ver ", "UpgradeInterface.GetModuleUpgradeInfo");
                    upgradeInfo.isInstalled = true;
                }
                // Any of three sources marks the module installed: the running forced-update set,
                // the ModuleUpdated record or the ModuleForceUpdated record. Both records are read
                // again on every call.
                Dictionary<string, string> installedDict = RecordFileHelper.ReadModuleUpdated ();
                if (installedDict.ContainsKey (moduleId)) {
                    Trace.WriteLine (moduleId + " in ModuleUpdated Record ", "UpgradeInterface.GetModuleUpgradeInfo");
                    upgradeInfo.isInstalled = true;
                }
                installedDict = RecordFileHelper.ReadModuleForceUpdated ();
                if (installedDict.ContainsKey (moduleId)) {
                    Trace.WriteLine (moduleId + " in ModuleForceUpdated Record ", "UpgradeInterface.GetModuleUpgradeInfo");
                    upgradeInfo.isInstalled = true;
                }
            }
            // Null is returned when no query has succeeded yet or the module was not in its
            // results.
            if (upgradeInfo == null) {
                Trace.WriteLine ("moduleId2Info not find " + moduleId + ",please call OnQueryUpgrade", "UpgradeInterface.GetModuleUpgradeInfo");
            }
            return upgradeInfo;
        }

        public static int AdminStartProgram (string packagePath, string arguments = null) {
            if (string.IsNullOrEmpty (arguments)) {
                // With this default, a non-empty argument string is always sent to RequestService.
                arguments = "test";
            }
            int processId = 0;
            try {
                // First asks ClientSocket.RequestService, given portPath, to start the package,
                // and returns the process id it yields.
                processId = ClientSocket.RequestService (packagePath, arguments, portPath);
            } catch (Exception e) {
                // On any exception the package is started directly by this process, with the
                // caller's own rights, and that process's id is returned.
                Trace.WriteLine ("RequestService error:" + e.ToString () + ",it will run package ", "UpgradeInterface.AdminStartProgram");
                ProcessStartInfo processinfo = new ProcessStartInfo (packagePath);
                processinfo.CreateNoWindow = true;
                processinfo.WindowStyle = ProcessWindowStyle.Normal;
                if (!string.IsNullOrEmpty (arguments)) {
                    processinfo.Arguments = arguments;
                }
                Process pro = Process.Start (processinfo);
                processId = pro.Id;
            }
            return processId;
        }

        public static void SecurityControllFolder (string dirPath) {
            RecordFileHelper.AddSecurityControll2Folder (dirPath);
        }

        /// <summary>
        /// Update Auto launch exe for upgradeform 'LanuchButton'
        /// </summary>
        /// <param name="launchModuleId"></param>
        /// <param name="launchAppPath"></param>
        /// <param name="launchArguments"></param>
        public static void UpdateAutoLaunch (string launchModuleId = "", string launchAppPath = "", string launchArguments = "") {
            // Unlike LaunchSharpUpgrade, this overwrites even with empty strings, so a call with
            // the defaults clears the stored launch values.
            s_launchModuleId = launchModuleId;
            s_launchAppPath = launchAppPath;
            s_launchArguments = launchArguments;
        }

        [SuppressMessage ("Microsoft.Performance", "CA1806:DoNotIgnoreMethodResults")]
        private static void CreateDir (string dir) {
            // Does nothing if the folder exists. If creation fails, the error is traced and
            // AddSecurityControll2Folder is still called.
            if (!Directory.Exists (dir)) {
                try {
                    Directory.CreateDirectory (dir);
                } catch (Exception ex) {
                    Trace.WriteLine (dir + ex.ToString (), "UpgradeInterface.CreateDirError");
                }
                RecordFileHelper.AddSecurityControll2Folder (dir);
            }
        }

        /// <summary>
        /// 资源释放，每次初始化都会进行比对校验
        /// </summary>
        private static void ResourceRelease () {
            // In debug mode the client folder is removed so that every resource below is extracted
            // again.
            if (bDebug) {
                try {
                    Directory.Delete (s_clientFolder, true);
                } catch (Exception ex) {
                    Trace.WriteLine (s_clientFolder + ex.ToString (), "UpgradeInterface.DeleteDirError");
                }
            }
            //Sharpupgrade exist or not
            try {
                const string clientName = "SharpUpgrade.exe";
                string localPath = Path.Combine (s_clientFolder, clientName);
                // Only an existing SharpUpgrade.exe is checked. The embedded copy used is the last
                // manifest resource whose name ends with that file name.
                if (String.IsNullOrEmpty (localPath) || File.Exists (localPath)) {
                    bool hashesMatch = false;
                    string remotePath = "";
                    // HashAlgorithm.Create() returns the platform's default algorithm, and the
                    // same instance hashes both copies so their digests can be compared.
                    HashAlgorithm hashType = HashAlgorithm.Create ();
                    string[] manifestNames = Assembly.GetExecutingAssembly ().GetManifestResourceNames ();
                    foreach (var item in manifestNames) {
                        if (item.EndsWith (clientName)) {
                            remotePath = item;
                        }
                    }
                    //判断写入的应用与现存的应用是否一致
                    {
                        Stream stream = Assembly.GetExecutingAssembly ().GetManifestResourceStream (remotePath);
                        byte[] remoteCode = hashType.ComputeHash (stream);
                        stream.Close ();

                        FileStream fs = new FileStream (localPath, FileMode.Open, FileAccess.Read);
                        byte[] localCode = hashType.ComputeHash (fs);
                        fs.Close ();

                        // The BitConverter strings such as "0A-1B-..." are equal exactly when the
                        // two digests match byte for byte.
                        if (BitConverter.ToString (remoteCode) == BitConverter.ToString (localCode)) {
                            hashesMatch = true;
                        }
                    }

                    //目录下文件被篡改
                    if (!hashesMatch) {
                        // A mismatch removes the whole client folder, so every resource is
                        // extracted again, not just SharpUpgrade.exe. Extraction never overwrites
                        // existing files, so outside debug mode this is how a changed embedded
                        // copy replaces the local one.
                        Directory.Delete (s_clientFolder, true);
                    }
                }
            } catch (Exception) {
                // Any failure in the check is traced, and the folders and resources below are
                // still set up.
                Trace.WriteLine ("SharpUpgrade.exe error!", "UpgradeWrap.ResourceRelease");
            }

            //完整性判定无误再创建目录
            CreateDir (s_clientFolder);
            string path_Languages = Path.Combine (s_clientFolder, @"Languages");
            CreateDir (path_Languages);

            string path_Skin_def = Path.Combine (Path.Combine (s_clientFolder, @"Skin"), @"Default");
            CreateDir (path_Skin_def);
            try {
                string[] resources = {
                    "Newtonsoft.Json.dll",
                    "WUL.Core.dll",
                    "WUL.Ctrls.dll",
                    "WUL.Ctrls.Html.dll",
                    "WUL.Localization.dll",
                    "WUL.Zip.dll",
                    "CurlSharp.dll",
                    "SharpUpgrade.exe",
                    "SharpUpgrade.exe.config",
                    "data_api.dll",
                    "cdndown.dll",
                    "bspatch.exe",
                    "PidConfig.cfg",
                    "wsUpgrade.dll",
                    "msvcp120.dll",
                    //2016-8-25 for vs2015
                    "msvcp140.dll",
                    "msvcr120.dll",
                    "vcruntime140.dll"
                };
                string namespaceLanguages = "Syromex.UpgradeWrap.Resources.Languages";
                string namespaceSkin = "Syromex.UpgradeWrap.Resources.Skin";
                string namespaceCurl = "Syromex.UpgradeWrap.Resources.libcurl";
                string[] manifestNames = Assembly.GetExecutingAssembly ().GetManifestResourceNames ();

                string path = Assembly.GetExecutingAssembly ().CodeBase;
                UriBuilder uri = new UriBuilder (path);
                // CodeBase is a file URI. Unescaping UriBuilder.Path turns "%20" back into spaces
                // before the directory name is taken.
                string codePath = Path.GetDirectoryName (Uri.UnescapeDataString (uri.Path));
                foreach (var item in manifestNames) {
                    string path_Languages_name = "";
                    string path_Skin_name = "";
                    string path_client_name = "";
                    string instancePath_client_name = string.Empty;
                    // Resources are placed by namespace prefix, dropping the prefix and its dot:
                    // "Syromex.UpgradeWrap.Resources.Skin.bg.png" becomes Skin\Default\bg.png. Any
                    // other resource must end with a name from the resources list to land in the
                    // client folder; otherwise it is skipped.
                    if (item.StartsWith (namespaceLanguages)) {
                        path_Languages_name = item.Substring (namespaceLanguages.Length + 1);
                        path_client_name = Path.Combine (path_Languages, path_Languages_name);
                    } else if (item.StartsWith (namespaceSkin)) {
                        path_Skin_name = item.Substring (namespaceSkin.Length + 1);
                        path_client_name = Path.Combine (path_Skin_def, path_Skin_name);
                    } else if (item.StartsWith (namespaceCurl)) {
                        string path_bin_name = item.Substring (namespaceCurl.Length + 1);
                        path_client_name = Path.Combine (s_clientFolder, path_bin_name);
                        // libcurl resources are also copied beside this assembly, not only into
                        // the client folder.
                        instancePath_client_name = Path.Combine (codePath, path_bin_name);
                    } else {
                        foreach (var items in resources) {
                            if (item.EndsWith (items)) {
                                path_client_name = Path.Combine (s_clientFolder, items);
                            }
                        }
                    }
                    // Existing files are never overwritten, so a repeated initialisation only
                    // fills in missing files.
                    if (!String.IsNullOrEmpty (path_client_name) && !File.Exists (path_client_name)) {
                        using (var stream = Assembly.GetExecutingAssembly ().GetManifestResourceStream (item)) {
                            StreamHelper.CopyTo (stream, path_client_name, 4096 * 20);
                        }
                    }
                    RecordFileHelper.AddSecurityControll2File (path_client_name);
                    if (!String.IsNullOrEmpty (instancePath_client_name) && !File.Exists (instancePath_client_name)) {
                        using (var stream = Assembly.GetExecutingAssembly ().GetManifestResourceStream (item)) {
                            StreamHelper.CopyTo (stream, instancePath_client_name, 4096 * 20);
                        }
                    }
                    RecordFileHelper.AddSecurityControll2File (instancePath_client_name);
                }
            } catch (Exception e) {
                // The try covers the whole loop, so one failing resource stops the remaining ones;
                // the next OnInitialize extracts whatever is still missing.
                Trace.WriteLine (e.ToString (), "UpgradeInterface.ResourceRelease");
            }
        }

        private static void CopyNpsFile () {
            string path = Assembly.GetExecutingAssembly ().CodeBase;
            UriBuilder uri = new UriBuilder (path);
            string codePath = Path.GetDirectoryName (Uri.UnescapeDataString (uri.Path));
            codePath = Path.Combine (codePath, "NPS");
            // The NPS folder beside the assembly is copied into Const.dataFolder\NPS, overwriting
            // files, and then deleted, so it is moved only once. If copying throws, the source
            // stays and the next OnInitialize tries again.
            if (Directory.Exists (codePath)) {
                string folderPath = Path.Combine (Const.dataFolder, "NPS");
                CreateDir (folderPath);
                try {
                    DirectoryInfo directory = new DirectoryInfo (codePath);
                    CopyFile (directory, folderPath);
                    Directory.Delete (codePath, true);
                } catch (Exception ex) {
                    Trace.WriteLine ("[Error] [UpgradeWrap][CopyNpsFile]" + ex);
                }
            }
        }
        
        private static void CopyFile (DirectoryInfo folders, string lastPath) {
            foreach (var file in folders.GetFiles ()) {
                if (file.Exists) {
                    // LastIndexOf keeps the leading separator, so appending gives a child path:
                    // "\a.txt" appended to "X\NPS" yields "X\NPS\a.txt".
                    var fileName = file.FullName.Substring (file.FullName.LastIndexOf (Path.DirectorySeparatorChar));
                    file.CopyTo (lastPath + fileName, true);
                }
            }
            foreach (var folder in folders.GetDirectories ()) {
                var folderName = folder.FullName.Substring (folder.FullName.LastIndexOf (Path.DirectorySeparatorChar));
                var nextPath = lastPath + folderName;
                if (!Directory.Exists (nextPath)) {
                    CreateDir (nextPath);
                }
                // lastPath is extended for the recursive call and cut back by one segment
                // afterwards, so each sibling folder lands under the same parent: "X\NPS" becomes
                // "X\NPS\sub", then "X\NPS" again.
                lastPath = nextPath;
                CopyFile (folder, lastPath);
                lastPath = lastPath.Substring (0, lastPath.LastIndexOf (Path.DirectorySeparatorChar));
            }
        }
        #endregion
    }
}
