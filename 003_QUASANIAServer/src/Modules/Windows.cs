using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Management;
using Nancy;
using Nancy.ModelBinding;
using NLog;
using static QUASANIA.Server.Models.Windows;

namespace QUASANIA.Server.Modules
{
    public class Windows : NancyModule
    {
        public static Logger Log = LogManager.GetCurrentClassLogger();

        public Windows()
        {
            Nancy.Json.JsonSettings.RetainCasing = true;
            Before += ctx => Shared.BeforeRequest(ctx, Log);
            OnError += (ctx, ex) => Shared.LogError(ctx, ex, Log);

            Get["/windows/"] = p => Response.AsJson("OK");

            Get["/windows/update"] = p =>
            {
                var searcher = new ManagementObjectSearcher("SELECT * FROM win32_quickfixengineering");
                var mbos = searcher.Get();
                List<Update> updates = new List<Update>();
                foreach (ManagementBaseObject mbo in mbos)
                {
                    Log.Debug($"Found update {mbo["HotFixId"]} installed {mbo["InstalledOn"]}");
                    updates.Add(new Update
                    {
                        Description = mbo["Description"].ToString(),
                        HotFixId = mbo["HotFixId"].ToString(),
                        InstalledOn = DateTime.ParseExact(mbo["InstalledOn"].ToString(), "M/d/yyyy", null)
                    });
                }
                return Response.AsJson(updates);
            };

            Put["/windows/update"] = p =>
            {
                ScheduleWindowsUpdate model = this.Bind<ScheduleWindowsUpdate>();

                Log.Info($"Windows update requested with reboot scheduled at {model.Reboot.ToString()}");
                string[] command;
                if (Environment.Version.Major >= 10)
                {
                    command = new string[2] {Path.Combine(GetSystem32DirectoryPath(), "UsoClient.exe"), "/StartInstall"};
                }
                else
                {
                    command = new string[2] {Path.Combine(GetSystem32DirectoryPath(), "wuauclt.exe"), "/UpdateNow"};
                }

                Log.Debug($"Run command {command[0]} {command[1]}");
                var updateProc = new Process {StartInfo = new ProcessStartInfo(command[0], command[1])};
                updateProc.Start();

                var cancelShutdown = new Process
                    {StartInfo = new ProcessStartInfo("shutdown", "/a")};
                cancelShutdown.Start();

                var delay = model.Reboot - DateTime.Now;
                var shutdown = new Process
                {
                    StartInfo = new ProcessStartInfo()
                    {
                        FileName = "shutdown",
                        Arguments = $"/r /t {(long) delay.TotalSeconds}"
                    }
                };
                shutdown.Start();

                return Response.AsJson("OK");
            };
        }

        public static string GetSystem32DirectoryPath()
        {
            var windowsDirectoryPath = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
            var system32DirectoryPath = Path.Combine(windowsDirectoryPath, "system32");
            if (Environment.Is64BitOperatingSystem && !Environment.Is64BitProcess)
            {
                system32DirectoryPath = Path.Combine(windowsDirectoryPath, "sysnative");
            }

            return system32DirectoryPath;
        }
    }
}
