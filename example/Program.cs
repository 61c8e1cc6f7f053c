// What a host program does: initialise, ask about its modules, then show the update form.
// Usage: Example.exe <module id>=<version> ...
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using Syromex.UpgradeWrap;

static class Program
{
    static void Main(string[] args)
    {
        // The library reads PidConfig.cfg from the working directory, as from a host's own folder.
        Directory.SetCurrentDirectory(AppDomain.CurrentDomain.BaseDirectory);
        const string appId = "example.host";
        UpgradeInterface.OnInitialize(appId, "eng", "sku-ween", "");

        var modules = new Dictionary<string, string>();
        var arguments = new Dictionary<string, string>();
        foreach (var arg in args)
        {
            var pair = arg.Split('=');
            modules[pair[0]] = pair[1];
            arguments[pair[0]] = "/S";
        }
        bool found = UpgradeInterface.OnQueryUpgrade(modules);
        Console.WriteLine("query succeeded: " + found);
        string response = Path.Combine(Path.Combine(Path.Combine(Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Syromex"), "ModuleUpgrade"), appId), "Response");
        Console.WriteLine("offered: " + (File.Exists(response) ? File.ReadAllText(response) : "nothing"));

        UpgradeInterface.ShowUpdateForm(IntPtr.Zero, arguments);
        // The client runs on its own; give it time to print before the prompt comes back.
        Thread.Sleep(3000);
    }
}
