/*
 * Tests the server end to end over HTTPS on port 7575. RunnerTests starts the Runner executable
 * from a copy of bin/, first without and then with a server.config. ServerTests share one
 * in-process Worker through WorkerFixture, which is started before the first test of the class and
 * stopped after the last. Together they check authorization, the masking of secrets in the log,
 * the disk list, and the SQL module's name checks and temp-file cleanup.
 */
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;
using NLog;
using NLog.Config;
using NLog.Targets;
using QUASANIA.Server;
using Xunit;

namespace QUASANIA.Tests
{
    public class RunnerTests
    {
        [Fact]
        public void RunnerServesWithAKeyAndRefusesToStartWithout()
        {
            var dir = Helpers.CopyBin();
            var refused = Process.Start(new ProcessStartInfo("mono", "QUASANIA.Runner.exe")
            {
                UseShellExecute = false, RedirectStandardError = true, RedirectStandardOutput = true, WorkingDirectory = dir
            });
            // CopyBin leaves out server.config, so the Runner finds no Authorization key. Reading
            // stderr to its end returns once the process has closed it.
            Assert.Contains("AppSettings contains no 'Authorization'", refused.StandardError.ReadToEnd());
            refused.WaitForExit();
            Assert.NotEqual(0, refused.ExitCode);

            Helpers.WriteServerConfig(dir);
            // With the config written, the Runner runs in a terminal, and its /system/ answer is
            // awaited.
            var terminal = Helpers.StartInTerminal($"mono {dir}/QUASANIA.Runner.exe", dir);
            try
            {
                Assert.Equal("\"OK\"", Helpers.WaitForServer());
            }
            finally
            {
                Helpers.EndProcesses(Path.Combine(dir, "QUASANIA.Runner.exe"));
                terminal.WaitForExit(10000); // its Runner ended, the terminal ends too
            }
        }
    }

    public class ServerTests : IClassFixture<WorkerFixture>
    {
        [Fact]
        public void OnlyTheKeyIsAuthorizedAndTheLogKeepsSecretsOut()
        {
            var log = new MemoryTarget { Layout = "${message}" };
            // Replaces NLog's configuration with this in-memory target for Debug and above, so the
            // messages the server logs during these calls can be searched.
            SimpleConfigurator.ConfigureForTargetLogging(log, LogLevel.Debug);

            Assert.Equal(HttpStatusCode.Unauthorized, Helpers.Call(HttpMethod.Get, "/nagios", key: null).Status);
            // Sends a wrong key together with a password in the body. The asserts below require
            // both to be kept out of the log, with the password shown as ***.
            var rejected = Helpers.Call(HttpMethod.Put, "/sql/db", "guessed-key", new StringContent("{\"Name\":\"db\",\"Password\":\"hunter2\"}"));
            Assert.Equal(HttpStatusCode.Unauthorized, rejected.Status);
            var version = Helpers.Call(HttpMethod.Get, "/nagios");
            Assert.Equal(HttpStatusCode.OK, version.Status);
            Assert.Equal("QUASANIA " + typeof(Worker).Assembly.GetName().Version, version.Body);

            var logged = string.Join("\n", log.Logs);
            Assert.Contains("Received an unauthorized request", logged);
            Assert.Contains("\"Password\":\"***\"", logged);
            Assert.DoesNotContain("hunter2", logged);
            Assert.DoesNotContain("guessed-key", logged);
        }

        [Fact]
        public void DisksListThisMachinesDrives()
        {
            var disks = JArray.Parse(Helpers.Call(HttpMethod.Get, "/nagios/disks").Body);
            // Only ready drives are expected, in the order DriveInfo gives them.
            Assert.Equal(DriveInfo.GetDrives().Where(drive => drive.IsReady).Select(drive => drive.Name), disks.Select(disk => (string)disk["Name"]));
            Assert.Contains(disks, disk => (long)disk["Free"] > 0);
        }

        [Fact]
        public void SqlRefusesUnsafeNamesBeforeAnyConnection()
        {
            Assert.Equal("It works", Helpers.Call(HttpMethod.Get, "/sql/").Body);
            var upload = new MultipartFormDataContent { { new ByteArrayContent(new byte[] { 1, 2, 3 }), "file", "db.bak" } };
            // db-1, and the name with a semicolon and spaces, must each give 400. By contrast, db
            // is the name that the restore test below lets through to the restore itself.
            Assert.Equal(HttpStatusCode.BadRequest, Helpers.Call(HttpMethod.Get, "/sql/backup/db-1").Status);
            Assert.Equal(HttpStatusCode.BadRequest, Helpers.Call(HttpMethod.Post, "/sql/db-1/pwd", content: new StringContent("")).Status);
            Assert.Equal(HttpStatusCode.BadRequest, Helpers.Call(HttpMethod.Post, "/sql/restore/db-1", content: upload).Status);
            Assert.Equal(HttpStatusCode.BadRequest,
                Helpers.Call(HttpMethod.Put, "/sql/db", content: new StringContent("{\"Name\":\"db; DROP DATABASE master\"}")).Status);
        }

        [Fact]
        public void FailedRestoreRemovesItsTempFile()
        {
            var log = new MemoryTarget { Layout = "${message}" };
            SimpleConfigurator.ConfigureForTargetLogging(log, LogLevel.Debug);

            var upload = new MultipartFormDataContent { { new ByteArrayContent(new byte[] { 1, 2, 3 }), "file", "db.bak" } };
            // No SQL Server (nor, under Mono, file ACLs) here: the restore fails after the upload is stored.
            Assert.Equal(HttpStatusCode.InternalServerError, Helpers.Call(HttpMethod.Post, "/sql/restore/db", content: upload).Status);
            // The temp path is read from the server's log line; Single requires exactly one such
            // line while this test's logging is configured.
            var temp = log.Logs.Select(line => Regex.Match(line, "via temp file '(.+)'")).Single(match => match.Success).Groups[1].Value;
            Assert.False(File.Exists(temp));
        }
    }
}
