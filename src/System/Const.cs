/*
 * Gathers names, hosts, file names and folder paths for the upgrade module in one class declared
 * inside the System namespace, so code there can use it without an extra using directive. Most
 * members are compile-time constants. rootFolder, dataFolder and LinkColor are writable static
 * fields set by their initializers.
 */
using System;
using System.IO;

namespace System
{
    internal sealed class Const
    {
        public const string Key = "YOUR_KEY";
        public const string Fingerprint = "YOUR_FINGERPRINT";
        public const string defaultLanguage = "en-US";

        public const string ShortName = "ModuleUpgrade";
        public const string CompanyName = "Syromex";
        public const string AutoPopUpRecord = "AutoPopRecord";
        public const string UpdateRecord = "UpdateRecord";
        public const string ForceUpdateRecord = "ForceUpdateRecord";
        public const string UpdatedInfoArg = "Parameter";
        public const string ClientDisplayArg = "Display";
        public const string UpdatedResponse = "Response";
        public const string ClientFolder = "Client";
        public const string clientApp = "SharpUpgrade.exe";
        public const string upgradeParams = "UpgradeParams.cfg";

        public const string DownloadHost = "download.syromex.com";
        public const string ApiBaseHost = "was.syromex.com";
        public const string UrlWasApiBase = "http://was.syromex.com/v1/?";
        /// <summary>
        /// rootFolder is "ModuleUpgrade" nested directly under dataFolder, both inside the
        /// machine-wide common application data folder rather than a per-user one.
        /// </summary>
        public static string rootFolder = Path.Combine(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Syromex"), "ModuleUpgrade");
        public static string dataFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Syromex");
        /// <summary>
        /// A three-element integer array; the array is shared and mutable, so a change by any
        /// caller is seen by all.
        /// </summary>
        public static int[] LinkColor = new int[3] { 0, 157, 223 };
    }
}
