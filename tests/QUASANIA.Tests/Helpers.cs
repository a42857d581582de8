using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading;
using QUASANIA.Server;
using Xunit;

// Every server of these tests answers on port 7575, so one test runs at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace QUASANIA.Tests
{
    internal static class Helpers
    {
        public const string Key = "test-key"; // the Authorization setting of App.config
        public static readonly string Root = FindRoot(AppDomain.CurrentDomain.BaseDirectory);

        private static string FindRoot(string dir) =>
            File.Exists(Path.Combine(dir, "QUASANIA.slnx")) ? dir : FindRoot(Path.GetDirectoryName(dir.TrimEnd('/')));

        public static (HttpStatusCode Status, string Body) Call(HttpMethod method, string path, string key = Key, HttpContent content = null)
        {
            var request = new HttpRequestMessage(method, "https://localhost:7575" + path) { Content = content };
            if (key != null)
            {
                request.Headers.TryAddWithoutValidation("Authorization", key);
            }
            // The server's certificate is the self-signed one of this machine.
            var handler = new HttpClientHandler { ServerCertificateCustomValidationCallback = (message, certificate, chain, errors) => true };
            using (var client = new HttpClient(handler))
            {
                var response = client.SendAsync(request).Result;
                return (response.StatusCode, response.Content.ReadAsStringAsync().Result);
            }
        }

        // GET /system/ once the server answers, for a Runner that is still starting.
        public static string WaitForServer()
        {
            for (int tries = 0; ; tries++)
            {
                try
                {
                    return Call(HttpMethod.Get, "/system/").Body;
                }
                catch (Exception) when (tries < 60)
                {
                    Thread.Sleep(500);
                }
            }
        }

        public static string TempDir() =>
            Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "quasania-" + Guid.NewGuid().ToString("N"))).FullName;

        // A copy of bin/ in a folder of its own, without a server.config.
        public static string CopyBin()
        {
            var dir = TempDir();
            foreach (var file in Directory.GetFiles(Path.Combine(Root, "bin")).Where(file => Path.GetFileName(file) != "server.config"))
            {
                File.Copy(file, Path.Combine(dir, Path.GetFileName(file)));
            }
            return dir;
        }

        public static void WriteServerConfig(string dir) => File.WriteAllText(Path.Combine(dir, "server.config"),
            $"<appSettings><add key=\"Authorization\" value=\"{Key}\" /></appSettings>");

        // Mono's Console.ReadKey returns at once unless stdin and stdout are a terminal: script gives
        // the command one, while its own stdin stays an open pipe.
        public static Process StartInTerminal(string command, string dir)
        {
            var info = new ProcessStartInfo("script", $"-qfc \"{command}\" /dev/null")
            {
                UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true, WorkingDirectory = dir
            };
            info.EnvironmentVariables["TERM"] = "xterm";
            var process = Process.Start(info);
            process.BeginOutputReadLine();
            return process;
        }

        // Ends each process whose command line names the file (a Runner by its exe), and waits until they
        // are gone, so that the next server finds its port free.
        public static void EndProcesses(string file)
        {
            Process.Start("pkill", "-f " + file).WaitForExit();
            for (int tries = 0; tries < 50; tries++)
            {
                var pgrep = Process.Start(new ProcessStartInfo("pgrep", "-f " + file) { UseShellExecute = false, RedirectStandardOutput = true });
                pgrep.WaitForExit();
                if (pgrep.ExitCode != 0)
                {
                    break;
                }
                Thread.Sleep(100);
            }
        }
    }

    // The server as the Runner starts it, in this process.
    public class WorkerFixture : IDisposable
    {
        private readonly Worker _worker = new Worker();

        public WorkerFixture()
        {
            _worker.Start();
        }

        public void Dispose() => _worker.Stop();
    }
}
