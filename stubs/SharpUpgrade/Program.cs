// Stand-in for SharpUpgrade.exe, the maker's upgrade client, which shows the upgrade form. Given
// an app id, it reads that app's Display record and the Parameter record it names, prints what
// the form would offer and keeps the same text in the file Form beside the records.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Newtonsoft.Json;
using Syromex.SharpUpgrade;
using Syromex.UpgradeWrap.Helpers;

namespace SharpUpgradeStandIn
{
    static class Program
    {
        static int Main(string[] args)
        {
            if (args.Length != 1)
            {
                Console.Error.WriteLine("usage: SharpUpgrade.exe <app id>");
                return 1;
            }
            string recordFolder = Path.Combine(Path.Combine(Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Syromex"), "ModuleUpgrade"), args[0]);
            var display = JsonConvert.DeserializeObject<DisplayParameters>(File.ReadAllText(Path.Combine(recordFolder, "Display")));
            var modules = JsonConvert.DeserializeObject<Dictionary<string, ModuleUpgradeInfo>>(File.ReadAllText(display.upgradeInfoPath));

            var form = new StringBuilder();
            form.AppendLine((display.forced ? "Forced upgrade" : "Upgrade") + " form, language " + display.language);
            foreach (var module in modules.Values)
            {
                form.AppendLine(string.Format("module {0} ({1}) version {2}: {3}; install arguments: {4}",
                    module.module_id, module.module_name, module.module_version_name, module.module_whatsnew, module.installArguments));
            }
            form.AppendLine(string.Format("launch: module {0}, app {1}, arguments {2}",
                display.launchModuleId, display.launchAppPath, display.launchArguments));
            Console.Write(form);
            File.WriteAllText(Path.Combine(recordFolder, "Form"), form.ToString());
            return 0;
        }
    }
}
