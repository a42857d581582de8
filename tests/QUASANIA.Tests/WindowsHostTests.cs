/*
 * Checks the hardware and Windows update endpoints through Helpers.Call. The tests feed them JSON
 * files named after WMI classes and stub programs, all placed in a temporary working directory
 * that each test gets fresh. The constructor switches the process-wide current directory to that
 * folder and Dispose switches it back.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

namespace QUASANIA.Tests
{
    // WMI and the update programs of stubs/, in a working folder of each test's own.
    public class WindowsHostTests : IClassFixture<WorkerFixture>, IDisposable
    {
        /// <summary>
        /// Field initializers run before the constructor body, so this holds the directory from
        /// before the switch.
        /// </summary>
        private readonly string _workingFolder = Environment.CurrentDirectory;

        public WindowsHostTests()
        {
            Environment.CurrentDirectory = Helpers.TempDir();
            // The tests drop one JSON array per WMI class into this folder.
            Directory.CreateDirectory("wmi");
        }

        public void Dispose() => Environment.CurrentDirectory = _workingFolder;

        [Fact]
        public void HardwareGivesTheBiosSerial()
        {
            File.WriteAllText("wmi/Win32_BIOS.json", "[{\"Manufacturer\":\"Dell Inc.\",\"SerialNumber\":\" 5CG1234XYZ \"}]");
            var device = JObject.Parse(Helpers.Call(HttpMethod.Get, "/hardware/", key: null).Body);
            // The stored serial is padded with spaces, so the endpoint is expected to trim it.
            Assert.Equal("5CG1234XYZ", (string)device["Serial"]);
        }

        [Fact]
        public void UpdatesListTheInstalledHotfixes()
        {
            File.WriteAllText("wmi/Win32_QuickFixEngineering.json",
                "[{\"Description\":\"Security Update\",\"HotFixID\":\"KB5034441\",\"InstalledOn\":\"1/9/2026\"}," +
                "{\"Description\":\"Update\",\"HotFixID\":\"KB5033920\",\"InstalledOn\":\"12/13/2025\"}," +
                "{\"Description\":\"Hotfix\",\"HotFixID\":\"KB4566782\",\"InstalledOn\":\"\"}," +
                "{\"Description\":\"Hotfix\",\"HotFixID\":\"KB4562830\",\"InstalledOn\":null}]");
            // The input covers a dated entry, an empty date and a null date.
            var updates = JArray.Parse(Helpers.Call(HttpMethod.Get, "/windows/update").Body);
            Assert.Equal(new[] { "KB5034441", "KB5033920", "KB4566782", "KB4562830" }, updates.Select(update => (string)update["HotFixId"]));
            Assert.Equal("Security Update", (string)updates[0]["Description"]);
            // Dates arrive as month/day/year strings. Both the empty and the null InstalledOn are
            // expected back as DateTime.MinValue.
            Assert.Equal(new[] { new DateTime(2026, 1, 9), new DateTime(2025, 12, 13), DateTime.MinValue, DateTime.MinValue },
                updates.Select(update => (DateTime)update["InstalledOn"]));
        }

        [Fact]
        public void ScheduledUpdateStartsTheClientAndMovesTheReboot()
        {
            Directory.CreateDirectory("system32");
            File.Copy(Path.Combine(Helpers.Root, "stubs", "windows", "system32", "wuauclt.exe"), "system32/wuauclt.exe");
            // An abort that takes a second: the new reboot must still be scheduled after it.
            File.WriteAllText("shutdown", $"#!/bin/sh\n[ \"$1\" != /a ] || sleep 1\nexec {Path.Combine(Helpers.Root, "stubs", "windows", "shutdown")} \"$@\"\n");
            Process.Start("chmod", "+x shutdown").WaitForExit();
            var path = Environment.GetEnvironmentVariable("PATH");
            // Prepending the working folder makes the wrapper win over any other shutdown on PATH.
            Environment.SetEnvironmentVariable("PATH", Environment.CurrentDirectory + ":" + path);
            try
            {
                var schedule = JsonConvert.SerializeObject(new { Reboot = DateTime.Now.AddHours(1) });
                Assert.Equal(HttpStatusCode.OK, Helpers.Call(HttpMethod.Put, "/windows/update", content: new StringContent(schedule)).Status);
            }
            finally
            {
                Environment.SetEnvironmentVariable("PATH", path);
            }

            string[] calls = { };
            // Polls for at most 50 × 200 ms = 10 s. It stops once three calls are logged: the
            // client start, the abort and the new reboot.
            for (int tries = 0; tries < 50 && calls.Length < 3; tries++)
            {
                Thread.Sleep(200);
                calls = File.Exists("calls.log") ? File.ReadAllLines("calls.log") : calls;
            }
            Assert.Contains("wuauclt.exe /UpdateNow", calls);
            var reboot = calls.Where(call => call.StartsWith("shutdown")).ToArray();
            Assert.Equal(2, reboot.Length);
            Assert.Equal("shutdown /a", reboot[0]);
            var delay = Regex.Match(reboot[1], @"^shutdown /r /t (\d+)$");
            // One hour is 3600 s. The lower bound of 3540 leaves a 60 s margin for the one-second
            // abort and other lag before the host computes the delay.
            Assert.InRange(long.Parse(delay.Groups[1].Value), 3540, 3600);
        }
    }
}
