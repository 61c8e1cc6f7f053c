/*
 * Windows helpers: P/Invoke imports to read and set the foreground window, a check whether the
 * current Windows identity is in the built-in Administrators role, and a free-space lookup for the
 * drive holding a path.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Principal;

namespace Syromex.UpgradeWrap.Helpers {
    internal static class OSHelper {
        [DllImport ("user32.dll", ExactSpelling = true, CharSet = CharSet.Auto)]
        public static extern IntPtr GetForegroundWindow ();

        [DllImport ("user32.dll")]
        public static extern bool SetForegroundWindow (IntPtr hWnd);

        public static bool IsAdministrator () {
            WindowsIdentity identity = WindowsIdentity.GetCurrent ();
            WindowsPrincipal principal = new WindowsPrincipal (identity);
            return principal.IsInRole (WindowsBuiltInRole.Administrator);
        }

        //获取磁盘剩余目录
        public static long GetDiskFreeSpace (string path) {
            // Returns 0 when no drive name is a prefix of the path or when any exception occurs.
            // StartsWith is case-sensitive here, so "c:\x" does not match the drive name "C:\".
            long freeSpace = 0;
            try {
                var drives = DriveInfo.GetDrives ();
                foreach (var drive in drives) {
                    if (path.StartsWith (drive.Name)) {
                        freeSpace = drive.AvailableFreeSpace;
                        break;
                    }
                }
            } catch (Exception) { }
            return freeSpace;
        }

    }
}
