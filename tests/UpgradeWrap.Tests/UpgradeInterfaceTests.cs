/*
 * Tests that drive the static UpgradeInterface against the shared fixture. Most tests call Init
 * with their own app id, so each reads and writes a separate record folder. They then check return
 * values, the JSON records the library writes and the marker files the package scripts leave
 * behind. Forced updates and the forms rely on an earlier query. Tests that change process-wide
 * state, such as the server variable, the port file or the product descriptor, put it back in a
 * finally block.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Syromex.UpgradeWrap;
using Syromex.UpgradeWrap.Helpers;
using Syromex.UpgradeWrap.Tasks;
using Xunit;
using static UpgradeWrap.Tests.UpgradeHost;

namespace UpgradeWrap.Tests
{
    [Collection("UpgradeInterface")]
    public class UpgradeInterfaceTests
    {
        private readonly UpgradeHost host;

        public UpgradeInterfaceTests(UpgradeHost host)
        {
            this.host = host;
        }

        [Fact]
        public void OnInitializeReleasesTheClientMapsTheLanguageAndMovesTheNpsFolder()
        {
            // CodeBase is a URI, so LocalPath turns it into a file path for the folder holding the
            // library.
            string nps = Path.Combine(Path.GetDirectoryName(new Uri(typeof(UpgradeInterface).Assembly.CodeBase).LocalPath), "NPS");
            Directory.CreateDirectory(Path.Combine(nps, "skins"));
            File.WriteAllText(Path.Combine(nps, "nps.cfg"), "survey");
            File.WriteAllText(Path.Combine(nps, "skins", "dark.xml"), "<dark/>");

            // Here "chs" is expected to map to zh-CN.
            string folder = Init("test.init", "chs");
            string client = Path.Combine(folder, "Client", "1.0.0.23", "SharpUpgrade.exe");
            Assert.True(File.Exists(client));
            Assert.Equal("zh-CN", UpgradeInterface.ActiveLanguage);
            UpgradeInterface.ActiveLanguage = "kor";
            Assert.Equal("KOR", UpgradeWasHelpers.LanguageTransformation(UpgradeInterface.ActiveLanguage));
            // Initialisation moves the whole NPS folder, subfolders included, from beside the
            // library into DataFolder.
            Assert.False(Directory.Exists(nps));
            Assert.Equal("<dark/>", File.ReadAllText(Path.Combine(DataFolder, "NPS", "skins", "dark.xml")));
            Assert.Equal("survey", File.ReadAllText(Path.Combine(DataFolder, "NPS", "nps.cfg")));

            byte[] released = File.ReadAllBytes(client);
            File.WriteAllText(client, "tampered");
            // A second initialisation for the same app id writes the client again over the
            // tampered bytes, and the unknown code "xyz" falls back to en-US.
            UpgradeInterface.OnInitialize("test.init", "xyz", "sku-ween", "");
            Assert.Equal(released, File.ReadAllBytes(client));
            Assert.Equal("en-US", UpgradeInterface.ActiveLanguage);
        }

        [Fact]
        public void OnQueryUpgradeRecordsTheModulesWithANewerVersion()
        {
            string folder = Init("test.query");
            Assert.True(UpgradeInterface.OnQueryUpgrade(Modules(Clone, "1.0.0.7", Transfer, "1.5.0", "com.example.unknown", "1.0.0")));
            var response = Record(folder, "Response");
            Assert.Equal(new[] { Clone }, response.Properties().Select(p => p.Name).ToArray());
            Assert.Equal("2.0.0", (string)response[Clone]["module_version_name"]);
            Assert.Equal("New in 2.0.0", (string)response[Clone]["module_whatsnew"]);
            Assert.NotNull(Record(folder, "UpgradeParams.cfg")[Clone]);
        }

        [Fact]
        public void OnQueryUpgradeFailsWithoutAServerAndThrowsOnAShortVersion()
        {
            string folder = Init("test.query.errors");
            // The two-part version "1.0" throws before any Response record is written.
            Assert.Throws<ArgumentException>(() => UpgradeInterface.OnQueryUpgrade(Modules(Clone, "1.0")));
            Assert.False(File.Exists(Path.Combine(folder, "Response")));

            string server = Environment.GetEnvironmentVariable("WSUPGRADE_SERVER");
            // With the variable cleared the query returns false rather than throwing, and the
            // finally block restores it for later tests.
            Environment.SetEnvironmentVariable("WSUPGRADE_SERVER", null);
            try
            {
                Assert.False(UpgradeInterface.OnQueryUpgrade(Modules(Clone, "1.0.0")));
            }
            finally
            {
                Environment.SetEnvironmentVariable("WSUPGRADE_SERVER", server);
            }
        }

        [Fact]
        public void ForcedUpdateInstallsOnlyAForcedModuleAndRecordsIt()
        {
            string folder = Init("test.forced");
            Assert.True(UpgradeInterface.OnQueryUpgrade(Modules(Backup, "1.0.0", Clone, "1.0.0")));
            string marker = Path.Combine(host.Work, "forced.txt");
            // Clone's descriptor has force=0, so there is no task to return.
            Assert.Null(UpgradeInterface.ForcedUpdate(Clone, marker));

            // The script sees the marker path as $1, so it can write to it, and the whole string
            // ends up as the marker's second line.
            var task = UpgradeInterface.ForcedUpdate(Backup, marker + " /silent");
            Assert.True(task.WaitDone(60000));
            Assert.Equal(marker + " /silent", WaitForFile(marker)[1]);
            // After a forced install, ForceUpdateRecord maps the module to the version installed,
            // and a second request for it then returns null.
            Assert.Equal("3.0.0", (string)Record(folder, "ForceUpdateRecord")[Backup]);
            Assert.Null(UpgradeInterface.ForcedUpdate(Backup, marker));
        }

        [Fact]
        public void DownloadInstallInstallsAModuleTheServerOffersAndFailsForAnother()
        {
            Init("test.downloadinstall");
            string marker = Path.Combine(host.Work, "downloadinstall.txt");
            // No query comes first here: DownloadInstall finds the offer for Transfer by itself.
            var task = UpgradeInterface.DownloadInstall(Transfer, marker + " /quiet");
            Assert.True(task.WaitDone(60000));
            Assert.Equal(marker + " /quiet", WaitForFile(marker)[1]);

            // No product folder exists for this id, so the task ends with WaitDone false and a
            // Failed status.
            var unknown = UpgradeInterface.DownloadInstall("com.syromex.drfonewin.eraser", marker);
            Assert.False(unknown.WaitDone(60000));
            Assert.Equal(TaskCompletedStatus.Failed, unknown.CompletedStatus);

            // The product file becomes a FIFO: the task's query waits on it until the handler is in place.
            string product = Path.Combine(host.Work, "server", "3367", "product");
            string offer = File.ReadAllText(product);
            File.Delete(product);
            Process.Start("mkfifo", product).WaitForExit();
            try
            {
                var handlerFails = UpgradeInterface.DownloadInstall(Transfer, marker);
                // The handler is attached before the FIFO is written, so it is in place when the
                // download finishes, and its exception makes the task end unsuccessfully.
                handlerFails.DownloadCompleted += (sender, e) => { throw new InvalidOperationException("host handler"); };
                // Opening a FIFO for writing blocks until the task opens it to read, so this line
                // releases the waiting query.
                File.WriteAllText(product, offer);
                Assert.False(handlerFails.WaitDone(60000));
            }
            finally
            {
                // Replaces the FIFO with an ordinary file, so later tests see the offer again.
                File.Delete(product);
                File.WriteAllText(product, offer);
            }
        }

        [Fact]
        public void AdminStartProgramUsesTheServiceOrStartsTheProgramItself()
        {
            string script = MakeScript(Path.Combine(host.Work, "admin.sh"));
            string marker = Path.Combine(host.Work, "admin.txt");
            // While the port file exists, the service started by the fixture launches the script,
            // and the pid returned matches the $$ the script recorded.
            int pid = UpgradeInterface.AdminStartProgram(script, marker + " service");
            Assert.Equal(new[] { pid.ToString(), marker + " service" }, WaitForFile(marker));

            File.Delete(marker);
            // Without the port file the library starts the program itself, and the pid it returns
            // must still be the script's own.
            File.Move(PortFile, PortFile + ".away");
            try
            {
                pid = UpgradeInterface.AdminStartProgram(script, marker + " direct");
            }
            finally
            {
                File.Move(PortFile + ".away", PortFile);
            }
            Assert.Equal(new[] { pid.ToString(), marker + " direct" }, WaitForFile(marker));
        }

        [Fact]
        public void SecurityControllFolderLeavesTheFolderAsItIsWhereThePlatformRefuses()
        {
            string folder = Directory.CreateDirectory(Path.Combine(host.Work, "secured")).FullName;
            // The test only requires the call not to throw and the folder to survive.
            UpgradeInterface.SecurityControllFolder(folder);
            Assert.True(Directory.Exists(folder));
        }

        [Fact]
        public void ShowUpdateFormHandsTheSettingsAndTheOfferedModulesToTheClient()
        {
            string folder = Init("test.show");
            // Both modules are behind the server, so the Response record offers both.
            Assert.True(UpgradeInterface.OnQueryUpgrade(Modules(Clone, "1.0.0", Transfer, "1.0.0")));
            UpgradeInterface.UpdateAutoLaunch(Clone, "/opt/host/host.exe", "--upgraded");
            UpgradeInterface.ModuleId2Name = Modules(Clone, "Phone Clone");
            UpgradeInterface.FailJmpUrl = "https://help.example/upgrade";
            UpgradeInterface.DownloadTimeOutSec = 120;

            // Backup was never queried, so only Clone reaches Parameter. The Form line combines
            // the name from ModuleId2Name, version 2.0.0, its whatsnew and the install arguments.
            Assert.True(UpgradeInterface.ShowUpdateForm(IntPtr.Zero, Modules(Clone, "/S", Backup, "/S")));
            var display = Record(folder, "Display");
            Assert.False((bool)display["forced"]);
            Assert.Equal(Clone, (string)display["launchModuleId"]);
            Assert.Equal("/opt/host/host.exe", (string)display["launchAppPath"]);
            Assert.Equal("https://help.example/upgrade", (string)display["failJmpUrl"]);
            Assert.Equal(120, (int)display["downloadTimeOutSec"]);
            var parameter = Record(folder, "Parameter");
            Assert.Equal(new[] { Clone }, parameter.Properties().Select(p => p.Name).ToArray());
            Assert.Equal("Phone Clone", (string)parameter[Clone]["module_name"]);
            Assert.Contains("module " + Clone + " (Phone Clone) version 2.0.0: New in 2.0.0; install arguments: /S", WaitForFile(Path.Combine(folder, "Form")));
        }

        [Fact]
        public void ShowAutoUpdateFormLaunchesOnceADay()
        {
            string folder = Init("test.auto");
            Assert.True(UpgradeInterface.OnQueryUpgrade(Modules(Clone, "1.0.0")));
            UpgradeInterface.ShowAutoUpdateForm(IntPtr.Zero, Modules(Clone, "/S"));
            WaitForFile(Path.Combine(folder, "Form"));
            // Deleting Display lets the second call show whether the form was shown again.
            File.Delete(Path.Combine(folder, "Display"));

            // A second automatic form on the same day does nothing, so Display is not written
            // again.
            UpgradeInterface.ShowAutoUpdateForm(IntPtr.Zero, Modules(Clone, "/S"));
            Assert.False(File.Exists(Path.Combine(folder, "Display")));
        }

        [Fact]
        public void ShowForcedUpdateFormShowsOnlyAForcedModule()
        {
            string folder = Init("test.forcedform");
            // The async query has to finish before the forced form can see which modules are
            // forced.
            Assert.True(UpgradeInterface.OnAsynQueryUpgrade(Modules(Backup, "1.0.0", Clone, "1.0.0")).WaitDone(30000));
            // Clone has force=0 and is refused, while Backup has force=1 and is shown with forced
            // set in Display.
            Assert.False(UpgradeInterface.ShowForcedUpdateForm(Clone, "/S"));
            Assert.True(UpgradeInterface.ShowForcedUpdateForm(Backup, "/S"));
            Assert.True((bool)Record(folder, "Display")["forced"]);
            Assert.StartsWith("Forced upgrade form", WaitForFile(Path.Combine(folder, "Form"))[0]);
        }
    }
}
