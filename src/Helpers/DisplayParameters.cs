/*
 * A plain data record with public fields and no behaviour. The client reads it from the Display
 * record with Json.NET, which matches fields by name, so renaming a field changes the record
 * format.
 */
using System.Reflection;

namespace Syromex.SharpUpgrade
{
    /// <summary>
    /// What LaunchSharpUpgrade hands the upgrade client through the Display record.
    /// </summary>
    [Obfuscation]
    public class DisplayParameters
    {
        public int hwnd;
        /// <summary>
        /// Path of the Parameter record: a JSON object mapping module ids to ModuleUpgradeInfo,
        /// which the client reads next.
        /// </summary>
        public string upgradeInfoPath;
        public string portPath;
        public string language;
        public bool forced;
        public string launchAppPath;
        public string launchArguments;
        public string launchModuleId;
        public string appid;
        public bool bQueryUpgradeError;
        public int downloadTimeOutSec;
        public bool bDebug;
        public string failJmpUrl;
        public string googleTrackingID;
        public string killAppPath;
    }
}
