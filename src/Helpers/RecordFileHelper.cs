/*
 * Persists per-application update state as files under Const.rootFolder/app_id. UpdateRecord and
 * ForceUpdateRecord map module IDs to version strings as JSON, and Parameter and Response map
 * module IDs to ModuleUpgradeInfo as JSON. Display holds DisplayParameters as JSON, and
 * AutoPopRecord holds a date. InitPath has to run first: appIdPath starts empty, so earlier calls
 * resolve to bare file names relative to the working directory. Reads return empty objects when a
 * file is missing, and most writes grant Everyone and Users full control on the file.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Xml;
using System.Xml.Serialization;
using System.Net.Sockets;
using CurlSharp;
using Syromex.SharpUpgrade;
using System.Globalization;
using System.ServiceProcess;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Syromex.UpgradeWrap.Helpers
{
    internal static class RecordFileHelper
    {

        /// <summary>
        /// This encoding is used by every read and write here, so changing it affects how
        /// previously written files are read back.
        /// </summary>
        public static Encoding encoding = Encoding.UTF8;
        static string appIdPath = "";
        /// <summary>
        /// Any failure is swallowed, and an empty path or a missing file returns without change.
        /// </summary>
        public static void AddSecurityControll2File(string filePath)
        {
            try
            {
                if (string.IsNullOrEmpty(filePath)) return;

                System.IO.FileInfo fileInfo = new FileInfo(filePath);
                if (!fileInfo.Exists) return;

                System.Security.AccessControl.FileSecurity fileSecurity = fileInfo.GetAccessControl();
                //添加Everyone用户组的访问权限规则，完全控制权限
                fileSecurity.AddAccessRule(new System.Security.AccessControl.FileSystemAccessRule("Everyone",
                    System.Security.AccessControl.FileSystemRights.FullControl, System.Security.AccessControl.AccessControlType.Allow));
                //添加Users用户组的访问权限规则，完全控制权限
                fileSecurity.AddAccessRule(new System.Security.AccessControl.FileSystemAccessRule("Users",
                    System.Security.AccessControl.FileSystemRights.FullControl, System.Security.AccessControl.AccessControlType.Allow));
                //设置访问控制
                fileInfo.SetAccessControl(fileSecurity);
            }
            catch (Exception ex)
            {

            }
        }

        /// <summary>
        /// The inheritance flags make both rules apply to the folder itself, its subfolders and its
        /// files. As with the file version, any error is swallowed.
        /// </summary>
        public static void AddSecurityControll2Folder(string dirPath)
        {
            try
            {
                if (string.IsNullOrEmpty(dirPath)) return;

                System.IO.DirectoryInfo dirInfo = new DirectoryInfo(dirPath);
                if (!dirInfo.Exists) return;

                System.Security.AccessControl.DirectorySecurity dirSecurity = dirInfo.GetAccessControl(System.Security.AccessControl.AccessControlSections.All);
                //设置继承和传播标识
                var inheritanceFlags = System.Security.AccessControl.InheritanceFlags.ContainerInherit | System.Security.AccessControl.InheritanceFlags.ObjectInherit;

                //添加Everyone用户组的访问权限规则，完全控制权限
                System.Security.AccessControl.FileSystemAccessRule everyoneFileSystemAccessRule = new System.Security.AccessControl.FileSystemAccessRule("Everyone",
                    System.Security.AccessControl.FileSystemRights.FullControl, inheritanceFlags,
                     System.Security.AccessControl.PropagationFlags.None, System.Security.AccessControl.AccessControlType.Allow);
                //添加Users用户组的访问权限规则，完全控制权限
                System.Security.AccessControl.FileSystemAccessRule usersFileSystemAccessRule = new System.Security.AccessControl.FileSystemAccessRule("Users",
                    System.Security.AccessControl.FileSystemRights.FullControl, inheritanceFlags, System.Security.AccessControl.PropagationFlags.None,
                    System.Security.AccessControl.AccessControlType.Allow);

                bool isModified = false;
                dirSecurity.ModifyAccessRule(System.Security.AccessControl.AccessControlModification.Add, everyoneFileSystemAccessRule, out isModified);
                dirSecurity.ModifyAccessRule(System.Security.AccessControl.AccessControlModification.Add, usersFileSystemAccessRule, out isModified);
                dirInfo.SetAccessControl(dirSecurity);
            }
            catch (Exception ex)
            {

            }
        }


        public static string AppIdPath {
            get {
                return appIdPath;
            }

        }

        /// <summary>
        /// appIdPath is set even if directory creation fails, in which case the failure is only
        /// traced. The later ACL call then returns early because the folder doesn't exist.
        /// </summary>
        public static void InitPath(string app_id)
        {
            appIdPath = Path.Combine(Const.rootFolder, app_id);

            try
            {
                if (false == Directory.Exists(appIdPath))
                {
                    Directory.CreateDirectory(appIdPath);
                }
            }
            catch (Exception ex)
            {
                Trace.WriteLine(ex.ToString(), "RecordFileHelper.InitPath");
            }

            AddSecurityControll2Folder(appIdPath);

        }
        /// <summary>
        /// Deletes every plain file directly in the root folder except "port" and
        /// "InstallService.log", compared case-insensitively, and leaves subfolders such as per-app
        /// folders untouched. Per-file failures are ignored, but a missing root folder throws from
        /// GetFileSystemInfos.
        /// </summary>
        public static void DeleteOldFile()
        {
            System.IO.DirectoryInfo dirInfo = new DirectoryInfo(Const.rootFolder);
            FileSystemInfo[] infos = dirInfo.GetFileSystemInfos();
            foreach (var item in infos)
            {
                if ((item is DirectoryInfo) == false)//非文件夹
                {
                    if (string.Compare("port", item.Name, true) != 0 &&
                       string.Compare("InstallService.log", item.Name, true) != 0)
                    {
                        try
                        {
                            File.Delete(item.FullName);
                        }
                        catch (Exception ex)
                        {

                        }
                    }


                }
            }
        }
        /// <summary>
        /// 清除所有记录
        /// </summary>
        public static void DeleteAllRecord()
        {
            // Each file is deleted in its own try block, so one failure doesn't stop the rest.
            // AutoPopRecord is not among the files removed.
            try
            {
                string record_path = Path.Combine(appIdPath, "UpdateRecord");
                if (File.Exists(record_path))
                {
                    File.Delete(record_path);
                }
            }
            catch (Exception ex)
            {

            }
            try
            {
                string forceRecordPath = Path.Combine(appIdPath, "ForceUpdateRecord");
                if (File.Exists(forceRecordPath))
                {
                    File.Delete(forceRecordPath);
                }
            }
            catch (Exception ex)
            {

            }
            try
            {
                string paramsPath = Path.Combine(appIdPath, "Parameter");
                if (File.Exists(paramsPath))
                {
                    File.Delete(paramsPath);
                }
            }
            catch (Exception ex)
            {

            }
            try
            {
                string displayPath = Path.Combine(appIdPath, "Display");
                if (File.Exists(displayPath))
                {
                    File.Delete(displayPath);
                }
            }
            catch (Exception ex)
            {

            }
            try
            {
                string responsePath = Path.Combine(appIdPath, "Response");
                if (File.Exists(responsePath))
                {
                    File.Delete(responsePath);
                }
            }
            catch (Exception ex)
            {

            }

        }

        public static Dictionary<string, string> ReadModuleUpdated()
        {
            string filePath = Path.Combine(appIdPath, "UpdateRecord");

            return ReadFileToDictStr2Str(filePath);
        }

        /// <summary>
        /// 每安装一个之后就记录一下
        /// </summary>
        public static void WriteModuleUpdated(string module_id, string ver)
        {
            // This is a read-modify-write of the whole map. For example, a file holding
            // {"a":"1.0"} followed by WriteModuleUpdated("b","2.0") becomes {"a":"1.0","b":"2.0"},
            // and writing "a" again replaces its version.
            string filePath = Path.Combine(appIdPath, "UpdateRecord");
            var updateModuleId2ver = ReadFileToDictStr2Str(filePath);

            //更新功能版本号
            updateModuleId2ver[module_id] = ver;

            WriteFileToDictStr2Str(filePath, updateModuleId2ver);
        }

        public static Dictionary<string, string> ReadModuleForceUpdated()
        {
            string filePath = Path.Combine(appIdPath, "ForceUpdateRecord");

            return ReadFileToDictStr2Str(filePath);
        }

        /// <summary>
        /// 写的强升版本号 要与普通升的区分
        /// </summary>
        public static void WriteModuleForceUpdated(string module_id, string ver)
        {
            string filePath = Path.Combine(appIdPath, "ForceUpdateRecord");

            var updateModuleId2ver = ReadFileToDictStr2Str(filePath);

            //更新功能版本号
            updateModuleId2ver[module_id] = ver;

            WriteFileToDictStr2Str(filePath, updateModuleId2ver);
            AddSecurityControll2File(filePath);
        }

        private static Dictionary<string, string> ReadFileToDictStr2Str(string filePath)
        {
            Dictionary<string, string> modulesId2Ver = new Dictionary<string, string>();
            if (!File.Exists(filePath)) return modulesId2Ver;

            using (var file = File.OpenRead(filePath))
            {
                using (var streamReader = new StreamReader(file, encoding))
                {
                    var json = streamReader.ReadToEnd();
                    // Malformed JSON throws here, and a file containing just null makes the method
                    // return null instead of an empty map.
                    modulesId2Ver = JsonConvert.DeserializeObject<Dictionary<string, string>>(json);
                }
            }
            return modulesId2Ver;
        }

        private static void WriteFileToDictStr2Str(string filePath, Dictionary<string, string> updateModuleId2ver)
        {
            // WriteAllText replaces any existing content, so the file always holds exactly the
            // serialized map.
            string json = JsonConvert.SerializeObject(updateModuleId2ver, Newtonsoft.Json.Formatting.Indented);
            System.IO.File.WriteAllText(filePath, json, encoding);
            AddSecurityControll2File(filePath);
        }

        /// <summary>
        /// 是否自动弹出界面
        /// </summary>
        public static bool AutoPopUpRecord(bool isupdate = false)
        {
            bool isPopUp = false;
            string filePath = Path.Combine(appIdPath, "AutoPopRecord");

            if (isupdate)
            {
                var date = DateTime.Now.ToString("yyyy-MM-dd");
                System.IO.File.WriteAllText(filePath, date, encoding);
            }
            else
            {
                if (true == System.IO.File.Exists(filePath))
                {
                    string str = System.IO.File.ReadAllText(filePath, encoding);

                    DateTime date = DateTime.ParseExact(str, "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);

                    if (DateTime.Now.Year == date.Year && DateTime.Now.Month == date.Month
                        && DateTime.Now.Day == date.Day)
                    {
                        isPopUp = true;
                    }
                }
            }
            // This runs on both paths, and when no file exists it returns early without change.
            AddSecurityControll2File(filePath);
            return isPopUp;
        }


        /// <summary>
        /// 读取本地安装参数
        /// </summary>
        public static Dictionary<string, ModuleUpgradeInfo> ReadModuleUpdatedInfoArg()
        {
            string filePath = Path.Combine(appIdPath, "Parameter");

            return ReadModuleUpgradeInfoDict(filePath);
        }
        /// <summary>
        /// 写web安装服务器安装参数
        /// </summary>
        public static string WriteWebModuleUpdatedInfoArg(Dictionary<string, ModuleUpgradeInfo> moduleId2UpgradeInfo)
        {
            // The path is returned so the caller can hand the file location on.
            string filePath = Path.Combine(appIdPath, "Parameter");

            WriteModuleUpgradeInfoDict(filePath, moduleId2UpgradeInfo);

            return filePath;
        }

        /// <summary>
        /// 读取保存的web安装服务器返回的数据
        /// </summary>
        public static Dictionary<string, ModuleUpgradeInfo> ReadWebModuleUpdatedInfo()
        {
            string filePath = Path.Combine(appIdPath, "Response");

            return ReadModuleUpgradeInfoDict(filePath);
        }

        /// <summary>
        /// 保存web安装服务器返回的数据
        /// </summary>
        public static void WriteWebModuleUpdatedInfo(JArray modules)
        {
            // Entries are keyed by module_id, so a later element with the same ID replaces an
            // earlier one. An element that is not a JSON object fails the cast, and a null
            // module_id makes the dictionary throw.
            Dictionary<string, ModuleUpgradeInfo> moduleId2UpgradeInfo = new Dictionary<string, ModuleUpgradeInfo>();

            foreach (var obj in modules)
            {
                JObject jObject = (JObject)obj;
                ModuleUpgradeInfo upgradeInfo = jObject.ToObject<ModuleUpgradeInfo>();
                moduleId2UpgradeInfo[upgradeInfo.module_id] = upgradeInfo;
            }

            string filePath = Path.Combine(appIdPath, "Response");

            WriteModuleUpgradeInfoDict(filePath, moduleId2UpgradeInfo);
        }

        private static Dictionary<string, ModuleUpgradeInfo> ReadModuleUpgradeInfoDict(string filePath)
        {
            Dictionary<string, ModuleUpgradeInfo> moduleId2UpgradeInfo = new Dictionary<string, ModuleUpgradeInfo>();
            if (!File.Exists(filePath)) return moduleId2UpgradeInfo;

            using (var file = File.OpenRead(filePath))
            {
                using (var streamReader = new StreamReader(file, encoding))
                {
                    var json = streamReader.ReadToEnd();
                    moduleId2UpgradeInfo = JsonConvert.DeserializeObject<Dictionary<string, ModuleUpgradeInfo>>(json);
                }
            }
            return moduleId2UpgradeInfo;
        }

        private static void WriteModuleUpgradeInfoDict(string filePath, Dictionary<string, ModuleUpgradeInfo> moduleId2UpgradeInfo)
        {
            // The old file is deleted and recreated. FileShare.ReadWrite lets other handles open
            // the file while it is being written.
            if (File.Exists(filePath)) File.Delete(filePath);

            using (FileStream fs = new FileStream(filePath, FileMode.Create, FileAccess.ReadWrite, FileShare.ReadWrite, 4096))
            {
                fs.Seek(0, SeekOrigin.Begin);
                string json = JsonConvert.SerializeObject(moduleId2UpgradeInfo, Newtonsoft.Json.Formatting.Indented);
                using (var sw = new StreamWriter(fs, encoding))
                {
                    sw.Write(json);
                }
            }
            AddSecurityControll2File(filePath);
        }
        
        /// <summary>
        /// A missing file yields a freshly constructed DisplayParameters rather than null.
        /// </summary>
        public static DisplayParameters ReadDisplayParameters()
        {
            string filePath = Path.Combine(appIdPath, "Display");
            DisplayParameters displayParams = new DisplayParameters();
            if (!File.Exists(filePath)) return displayParams;

            using (var file = File.OpenRead(filePath))
            {
                using (var streamReader = new StreamReader(file, encoding))
                {
                    var json = streamReader.ReadToEnd();
                    displayParams = JsonConvert.DeserializeObject<DisplayParameters>(json);
                }
            }
            return displayParams;
        }
        public static string WriteDisplayParameters(DisplayParameters parameters)
        {
            string filePath = Path.Combine(appIdPath, "Display");
            // Deletes, writes and widens the ACL, then returns the path for the caller to pass on.
            if (File.Exists(filePath)) File.Delete(filePath);

            string json = JsonConvert.SerializeObject(parameters, Newtonsoft.Json.Formatting.Indented);
            System.IO.File.WriteAllText(filePath, json, encoding);
            AddSecurityControll2File(filePath);
            return filePath;
        }

    }
}
