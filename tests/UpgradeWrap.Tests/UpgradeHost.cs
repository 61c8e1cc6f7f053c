/*
 * Gives every test in the collection one shared set-up, made by the constructor. It builds a
 * temporary server folder holding three numbered product folders, each with a key=value descriptor
 * and an executable shell script. It points the WSUPGRADE_SERVER environment variable at that
 * folder, starts install_assist.py under python3 and waits for the port file to appear. Static
 * helpers reset an app id's record folder, parse its JSON records, wait for files the scripts
 * write and build module dictionaries. Dispose stops the process and removes the port file and the
 * work folder.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Newtonsoft.Json.Linq;
using Syromex.UpgradeWrap;
using Xunit;

namespace UpgradeWrap.Tests
{
    /// <summary>
    /// xUnit builds one UpgradeHost for all tests in this collection and disposes it after them,
    /// and it runs those tests one at a time, so the changes they make to the environment variable
    /// and the port file cannot overlap.
    /// </summary>
    [CollectionDefinition("UpgradeInterface")]
    public class UpgradeInterfaceCollection : ICollectionFixture<UpgradeHost>
    {
    }

    /// <summary>
    /// What the UpgradeInterface tests share: a server folder for the wsUpgrade stand-in with
    /// clone (2.0.0), backup (3.0.0, forced) and transfer (1.5.0), and the InstallAssist stand-in.
    /// Each package records its pid and arguments in the file named by its first argument.
    /// </summary>
    public class UpgradeHost : IDisposable
    {
        public const string Clone = "com.syromex.drfonewin.clone";
        public const string Backup = "com.syromex.drfonewin.backup";
        public const string Transfer = "com.syromex.drfonewin.transfer";
        public static readonly string DataFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Syromex");
        public static readonly string RecordRoot = Path.Combine(DataFolder, "ModuleUpgrade");
        public static readonly string PortFile = Path.Combine(RecordRoot, "port");

        /// <summary>
        /// The "N" format gives 32 hex digits with no hyphens, so each fixture gets its own folder.
        /// </summary>
        public readonly string Work = Path.Combine(Path.GetTempPath(), "upgradewrap-tests-" + Guid.NewGuid().ToString("N"));
        private readonly Process installAssist;

        public UpgradeHost()
        {
            string server = Path.Combine(Work, "server");
            AddProduct(server, "3368", "2.0.0", "0");
            AddProduct(server, "3369", "3.0.0", "1");
            AddProduct(server, "3367", "1.5.0", "0");
            // The query tests depend on this variable, since OnQueryUpgrade returns false once it
            // is cleared.
            Environment.SetEnvironmentVariable("WSUPGRADE_SERVER", server);

            // Removing any old port file first means the wait loop below only succeeds on a file
            // written by the process just started.
            File.Delete(PortFile);
            installAssist = Process.Start(new ProcessStartInfo("python3", "install_assist.py") { UseShellExecute = false });
            // Waits at most 100 × 100 ms, about 10 seconds, and then carries on without error even
            // if the file never appeared.
            for (int i = 0; i < 100 && !File.Exists(PortFile); i++)
            {
                Thread.Sleep(100);
            }
        }

        private void AddProduct(string server, string pid, string version, string force)
        {
            string folder = Path.Combine(server, pid);
            Directory.CreateDirectory(folder);
            // For pid 3369 this writes version=3.0.0, package=setup.sh, force=1 and whatsnew=New
            // in 3.0.0, one per line.
            File.WriteAllText(Path.Combine(folder, "product"), "version=" + version + "\npackage=setup.sh\nforce=" + force + "\nwhatsnew=New in " + version + "\n");
            MakeScript(Path.Combine(folder, "setup.sh"));
        }

        public static string MakeScript(string path)
        {
            // The script writes the shell's pid ($$) and all its arguments joined by spaces ($*)
            // as two lines into the file named by its first argument, so a call with "m.txt /S"
            // leaves the pid and then "m.txt /S" in m.txt.
            File.WriteAllText(path, "#!/bin/sh\nprintf '%s\\n%s\\n' \"$$\" \"$*\" > \"$1\"\n");
            Process.Start("chmod", "+x " + path).WaitForExit();
            return path;
        }

        /// <summary>
        /// Initialises the library for a fresh app id and returns its record folder.
        /// </summary>
        public static string Init(string appId, string language = "eng")
        {
            string folder = Path.Combine(RecordRoot, appId);
            if (Directory.Exists(folder))
            {
                // Clearing the folder stops records left by earlier runs from satisfying a test's
                // assertions.
                Directory.Delete(folder, true);
            }
            UpgradeInterface.OnInitialize(appId, language, "sku-ween", "");
            return folder;
        }

        public static JObject Record(string folder, string name)
        {
            return JObject.Parse(File.ReadAllText(Path.Combine(folder, name)));
        }

        /// <summary>
        /// The lines a package or the client wrote, once the file is there.
        /// </summary>
        public static string[] WaitForFile(string path)
        {
            for (int i = 0; i < 300 && !File.Exists(path); i++)
            {
                Thread.Sleep(100);
            }
            // The extra 200 ms gives the writer time to finish after the file appears, and
            // ReadAllLines throws if nothing appeared within about 30 seconds.
            Thread.Sleep(200);
            return File.ReadAllLines(path);
        }

        public static Dictionary<string, string> Modules(params string[] idsAndValues)
        {
            var modules = new Dictionary<string, string>();
            // Reads the arguments as id/value pairs: a repeated id keeps its last value, and an
            // odd count throws an index error on the final id.
            for (int i = 0; i < idsAndValues.Length; i += 2)
            {
                modules[idsAndValues[i]] = idsAndValues[i + 1];
            }
            return modules;
        }

        public void Dispose()
        {
            installAssist.Kill();
            File.Delete(PortFile);
            Directory.Delete(Work, true);
        }
    }
}
