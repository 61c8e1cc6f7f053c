/*
 * Collects setup values and renders them as a single command line of /KEY="value" switches.
 */
using System;
using System.Reflection;

namespace Syromex.UpgradeWrap.Helpers
{
    [Obfuscation]
    public class startUpdateParams {
        /// <summary>
        /// Starting every property at empty means an unset value prints as "" and an unset Skin
        /// adds no switch.
        /// </summary>
        public startUpdateParams() {
            CurrentVersion = string.Empty;
            NewVersion = string.Empty;
            CfgPath = string.Empty;
            InstallPath = string.Empty;
            Lang = string.Empty;
            ProductName = string.Empty;
            Skin = string.Empty;
        }

        public string CurrentVersion { get; set; }
        public string NewVersion { get; set; }
        public string CfgPath { get; set; }
        public string InstallPath { get; set; }
        public string Lang { get; set; }
        public string ProductName { get; set; }
        public string Skin { get; set; }

        /// <summary>
        /// For example, CurrentVersion "1.0" and NewVersion "2.0" with the rest left empty give
        /// /CURVER="1.0" /NEWVER="2.0" /CFGPATH="" /INSTALLPATH="" /LANG="" /PRODUCTNAME="".
        /// </summary>
        public string toString() {
            var cmdLine = "";
            cmdLine += String.Format("/CURVER=\"{0}\" ", CurrentVersion);
            cmdLine += String.Format("/NEWVER=\"{0}\" ", NewVersion);
            cmdLine += String.Format("/CFGPATH=\"{0}\" ", CfgPath);
            cmdLine += String.Format("/INSTALLPATH=\"{0}\" ", InstallPath);
            cmdLine += String.Format("/LANG=\"{0}\" ", Lang);
            cmdLine += String.Format("/PRODUCTNAME=\"{0}\"", ProductName);
            // A null Skin passes this check and emits /SKIN="".
            if (Skin != string.Empty) {
                cmdLine += String.Format(" /SKIN=\"{0}\"", Skin);
            }
            return cmdLine;
        }
    }
}
