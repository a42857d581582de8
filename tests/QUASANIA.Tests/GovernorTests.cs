/*
 * Runs the Governor under mono-service in a copy of bin/, with its Updates setting pointed at an
 * HTTP server that the test starts on the loopback address, and checks what happens after a failed
 * download and after a good one. The Runner's file time is set an hour back, so the zip, served
 * with a Last-Modified of now, is the newer. Each test stops the service, its Runner and the
 * update server in a finally block, so the next test finds the port free even when waiting fails.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;
using Xunit;

namespace QUASANIA.Tests
{
    // QUASANIA.Governor.exe under mono-service, in a copy of bin/ with its own config and a server.config.
    public class GovernorTests
    {
        /// <summary>
        /// Writes server.config with the test key and rewrites the value of the one add element
        /// whose key is Updates (Single throws if there is none, or more than one). It then starts
        /// mono-service in a terminal, with its pid file and working folder in dir.
        /// </summary>
        private static Process StartGovernor(string dir, string updates)
        {
            Helpers.WriteServerConfig(dir);
            var configFile = Path.Combine(dir, "QUASANIA.Governor.exe.config");
            var config = XDocument.Load(configFile);
            config.Descendants("add").Single(setting => (string)setting.Attribute("key") == "Updates").SetAttributeValue("value", updates);
            config.Save(configFile);
            return Helpers.StartInTerminal($"mono-service --no-daemon -l:{dir}/governor.pid -d:{dir} {dir}/QUASANIA.Governor.exe", dir);
        }

        // Stops the service by the pid in its pid file, as its host is stopped, and ends its Runner.
        private static bool StopGovernor(string dir, Process terminal)
        {
            Process.Start("kill", File.ReadAllText(Path.Combine(dir, "governor.pid")).Trim()).WaitForExit();
            // Waits up to 20 s for the terminal to end. The Runner is ended either way, and the
            // terminal is killed only if the wait timed out, so the result tells whether the
            // service stopped on its own.
            bool stopped = terminal.WaitForExit(20000);
            Helpers.EndProcesses(Path.Combine(dir, "QUASANIA.Runner.exe"));
            if (!stopped)
            {
                terminal.Kill();
            }
            return stopped;
        }

        // An update address on this machine whose zip is newer than any Runner: a GET gets the zip, or 404 without one.
        private static HttpListener ServeUpdates(MemoryStream zip, out string updates, ManualResetEventSlim downloaded = null)
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            // Port 0 lets the system pick a free port, which is read here and then released for
            // the HttpListener to take.
            var prefix = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}/";
            probe.Stop();
            updates = prefix + "quasania.zip";
            var server = new HttpListener { Prefixes = { prefix } };
            server.Start();
            // Taken once, when the server starts, so every answer carries the same Last-Modified.
            var lastModified = DateTime.UtcNow.ToString("R");
            Task.Run(() =>
            {
                while (server.IsListening)
                {
                    var context = server.GetContext();
                    var get = context.Request.HttpMethod == "GET";
                    context.Response.AddHeader("Last-Modified", lastModified);
                    // A GET without a zip gets 404. Any other method, such as HEAD, gets 200 with
                    // the zip's length, or 0 when there is no zip.
                    context.Response.StatusCode = zip == null && get ? 404 : 200;
                    context.Response.ContentLength64 = zip?.Length ?? 0;
                    if (zip != null && get)
                    {
                        context.Response.OutputStream.Write(zip.ToArray(), 0, (int)zip.Length);
                    }
                    context.Response.Close();
                    // Set only after a GET has been answered, so a waiting test knows the download
                    // was tried.
                    if (get)
                    {
                        downloaded?.Set();
                    }
                }
            });
            return server;
        }

        [Fact]
        public void ProcessWatcherStartsTheRunnerAfterAFailedUpdate()
        {
            var dir = Helpers.CopyBin();
            File.SetLastWriteTimeUtc(Path.Combine(dir, "QUASANIA.Runner.exe"), DateTime.UtcNow.AddHours(-1));
            var downloaded = new ManualResetEventSlim();
            var server = ServeUpdates(null, out var updates, downloaded); // the download fails
            var terminal = StartGovernor(dir, updates);
            string answer;
            bool stopped;
            try
            {
                answer = Helpers.WaitForServer();
                // Waits up to 30 s for the Governor's GET, then up to 5 s more for APPUPDATE to be
                // gone.
                downloaded.Wait(30000);
                for (int tries = 0; tries < 10 && File.Exists(Path.Combine(dir, "APPUPDATE")); tries++)
                {
                    Thread.Sleep(500);
                }
            }
            finally
            {
                stopped = StopGovernor(dir, terminal);
                server.Close();
            }
            Assert.Equal("\"OK\"", answer);
            Assert.True(downloaded.IsSet);
            Assert.False(File.Exists(Path.Combine(dir, "APPUPDATE")));
            Assert.True(stopped);
        }

        [Fact]
        public void UpdateWatcherUnpacksANewerZipIntoItsFolder()
        {
            var dir = Helpers.CopyBin();
            File.SetLastWriteTimeUtc(Path.Combine(dir, "QUASANIA.Runner.exe"), DateTime.UtcNow.AddHours(-1));
            var outside = "../" + Path.GetFileName(dir) + "-outside.txt";
            var zip = new MemoryStream();
            // leaveOpen keeps the MemoryStream usable after the archive is written, because the
            // server later reads its Length and contents.
            using (var archive = new ZipArchive(zip, ZipArchiveMode.Create, true))
            {
                // The asserts require that the config entry does not replace the config that holds
                // the test's Updates address, and that the entry named outside, which points into
                // the parent of dir, is not written there.
                foreach (var name in new[] { "notes.txt", "sub/data.txt", "QUASANIA.Governor.exe.config", outside })
                {
                    using (var writer = new StreamWriter(archive.CreateEntry(name).Open()))
                        writer.Write("update of " + name);
                }
            }

            var server = ServeUpdates(zip, out var updates);
            var terminal = StartGovernor(dir, updates);
            bool stopped;
            try
            {
                // Polls for up to 30 s, until sub/data.txt exists and APPUPDATE is gone.
                for (int tries = 0; tries < 60 && !(File.Exists(Path.Combine(dir, "sub", "data.txt")) && !File.Exists(Path.Combine(dir, "APPUPDATE"))); tries++)
                {
                    Thread.Sleep(500);
                }
            }
            finally
            {
                stopped = StopGovernor(dir, terminal);
                server.Close();
            }
            Assert.Equal("update of notes.txt", File.ReadAllText(Path.Combine(dir, "notes.txt")));
            Assert.Equal("update of sub/data.txt", File.ReadAllText(Path.Combine(dir, "sub", "data.txt")));
            Assert.Contains(updates, File.ReadAllText(Path.Combine(dir, "QUASANIA.Governor.exe.config")));
            Assert.False(File.Exists(Path.Combine(dir, outside)));
            Assert.False(File.Exists(Path.Combine(dir, "APPUPDATE")));
            Assert.True(stopped);
        }
    }
}
