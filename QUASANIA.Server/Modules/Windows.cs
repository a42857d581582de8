/*
 * Windows update endpoints. GET /windows/update queries the WMI quick-fix-engineering class and
 * returns each installed hotfix with its parsed install date. PUT /windows/update binds a reboot
 * time, starts the OS update client, aborts any pending shutdown, and then schedules a restart for
 * the requested moment. GetSystem32DirectoryPath picks the folder the update client is launched
 * from. Requests share the before-hook and error logger used by the other modules.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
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
                List<Update> updates = new List<Update>();
                using (var searcher = new ManagementObjectSearcher("SELECT * FROM win32_quickfixengineering"))
                using (var mbos = searcher.Get())
                {
                    foreach (ManagementBaseObject mbo in mbos)
                    {
                        Log.Debug($"Found update {mbo["HotFixId"]} installed {mbo["InstalledOn"]}");
                        // An empty or unreadable install date stays DateTime.MinValue.
                        DateTime.TryParseExact(mbo["InstalledOn"]?.ToString(), "M/d/yyyy", CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime installedOn);
                        // A null Description or HotFixId throws on ToString and reaches the
                        // OnError handler.
                        updates.Add(new Update
                        {
                            Description = mbo["Description"].ToString(),
                            HotFixId = mbo["HotFixId"].ToString(),
                            InstalledOn = installedOn
                        });
                        // Each row is disposed as soon as its values are copied, and the using
                        // blocks release the searcher and collection.
                        mbo.Dispose();
                    }
                }
                return Response.AsJson(updates);
            };

            Put["/windows/update"] = p =>
            {
                // Bind fills Reboot from the request. If no value is bound, it stays
                // DateTime.MinValue.
                ScheduleWindowsUpdate model = this.Bind<ScheduleWindowsUpdate>();

                Log.Info($"Windows update requested with reboot scheduled at {model.Reboot.ToString()}");
                string[] command;
                if (Environment.OSVersion.Version.Major >= 10)
                {
                    command = new string[2] {Path.Combine(GetSystem32DirectoryPath(), "UsoClient.exe"), "/StartInstall"};
                }
                else
                {
                    command = new string[2] {Path.Combine(GetSystem32DirectoryPath(), "wuauclt.exe"), "/UpdateNow"};
                }

                Log.Debug($"Run command {command[0]} {command[1]}");
                // Start does not wait, so the update client keeps running while the request
                // carries on.
                using (var updateProc = new Process {StartInfo = new ProcessStartInfo(command[0], command[1])})
                {
                    updateProc.Start();
                }

                // The abort ends before the new reboot is scheduled, so it cannot cancel that one.
                using (var cancelShutdown = new Process
                    {StartInfo = new ProcessStartInfo("shutdown", "/a")})
                {
                    cancelShutdown.Start();
                    cancelShutdown.WaitForExit();
                }

                // The delay is measured against local time, so a reboot at 22:00 requested at
                // 21:30 gives 1800 seconds. The cast truncates fractions, and a time already past
                // gives a negative count.
                var delay = model.Reboot - DateTime.Now;
                using (var shutdown = new Process
                {
                    StartInfo = new ProcessStartInfo()
                    {
                        FileName = "shutdown",
                        Arguments = $"/r /t {(long) delay.TotalSeconds}"
                    }
                })
                {
                    shutdown.Start();
                }

                return Response.AsJson("OK");
            };
        }

        /// <summary>
        /// Returns the native system32 path used to launch the update client.
        /// </summary>
        public static string GetSystem32DirectoryPath()
        {
            var windowsDirectoryPath = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
            var system32DirectoryPath = Path.Combine(windowsDirectoryPath, "system32");
            // On 64-bit Windows, system32 is redirected to SysWOW64 for a 32-bit process, so
            // sysnative is used to reach the native folder.
            if (Environment.Is64BitOperatingSystem && !Environment.Is64BitProcess)
            {
                system32DirectoryPath = Path.Combine(windowsDirectoryPath, "sysnative");
            }

            return system32DirectoryPath;
        }
    }
}
