/*
 * Keeps the QUASANIA.Runner executable running and replaces its files when the update server
 * reports a newer build. It runs as a Windows service when launched non-interactively, and as a
 * console app otherwise. Start launches one worker thread, which starts two loops that share only
 * the APPUPDATE marker file. The update loop creates the marker before it kills and overwrites the
 * runner, and deletes it afterwards, even when the update fails. While the marker exists, the
 * process loop holds off restarting the runner.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Cache;
using System.ServiceProcess;
using System.Threading;
using NLog;

namespace QUASANIA.Governor
{
    internal class Program
    {
        /// <summary>
        /// Set by Start and aborted by Stop, so Start must run before Stop.
        /// </summary>
        private static Thread _workerThread;

        public const string ServiceName = "Tornado Windows Manager";

        /// <summary>
        /// Seconds between runner checks; the loop multiplies it by 1000 for Thread.Sleep.
        /// </summary>
        private const int CheckProcess = 10;
        private static readonly string Updates = ConfigurationManager.AppSettings["Updates"];
        private const string AppName = "QUASANIA.Runner";
        /// <summary>
        /// Relative path, so the marker is resolved against the current working directory, not
        /// ApplicationBase; the same holds for quasania.zip.
        /// </summary>
        private const string Appupdate = "APPUPDATE";
        private static readonly NLog.Logger Log = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Seconds between update checks; a missing or non-numeric CheckUpdateInterval setting
        /// makes int.Parse throw when the class is first initialized.
        /// </summary>
        private static readonly int CheckUpdates = int.Parse(ConfigurationManager.AppSettings["CheckUpdateInterval"]);
        private static readonly string QuasaniaApplication =
            Path.Combine(AppDomain.CurrentDomain.SetupInformation.ApplicationBase, "QUASANIA.Runner.exe");
        private static BackgroundWorker _processWatcher;
        private static BackgroundWorker _updatesWatcher;

        private static void Main(string[] args)
        {
            // A service host has no interactive session, so that case hands control to the service
            // control manager, which calls OnStart and OnStop.
            if (!Environment.UserInteractive)
            {
                using (var service = new Service())
                {
                    ServiceBase.Run(service);
                }
            }
            else
            {
                // Console mode calls the same Start/Stop pair the service uses.
                Start(args);

                Console.WriteLine(@"Press any key to stop...");
                Console.ReadKey(true);

                Stop();
            }
        }

        private static void Start(string[] args)
        {
            // As a background thread, it does not keep the process alive after Main returns.
            _workerThread = new Thread(Worker)
            {
                Name = "Tornado Windows Manager Worker",
                IsBackground = true
            };

            _workerThread.Start();
        }

        private static void Stop()
        {
            // Join waits until the abort has actually ended the worker thread.
            _workerThread.Abort();
            _workerThread.Join();
        }

        private static void Worker()
        {
            // Clears a marker left by an interrupted earlier run, which would otherwise stall the
            // process loop forever; File.Delete does nothing when the file is absent.
            File.Delete(Appupdate);

            _processWatcher = new BackgroundWorker {WorkerSupportsCancellation = true};
            _processWatcher.DoWork += ProcessWatcher;
            _processWatcher.RunWorkerAsync();

            _updatesWatcher = new BackgroundWorker {WorkerSupportsCancellation = true};
            _updatesWatcher.DoWork += UpdatesWatcher;
            _updatesWatcher.RunWorkerAsync();

            // Waits until Stop aborts it; a service has no console to read a key from.
            Thread.Sleep(Timeout.Infinite);

        }

        /// <summary>
        /// When no runner process is found, it starts the executable and blocks in WaitForExit. The
        /// next check therefore comes 10 seconds after the runner exits, not on a fixed beat.
        /// </summary>
        private static void ProcessWatcher(object sender, DoWorkEventArgs e)
        {
            while (true)
            {
                // Polls every 2 seconds rather than the usual 10, so the runner comes back soon
                // after the update loop removes the marker.
                if (File.Exists(Appupdate))
                {
                    Log.Debug("Update in progress. Delay starting process.");
                    Thread.Sleep(2000);
                    continue;
                }
                // GetProcessesByName matches the name without the .exe extension, so any process
                // named QUASANIA.Runner counts, including one started by someone else.
                if (Process.GetProcessesByName(AppName).Length == 0)
                {
                    Log.Debug("To instances of the app and no running update. Fire up the app.");

                    if (File.Exists(QuasaniaApplication))
                    {
                        Log.Info("QUASANIA not running. Starting " + QuasaniaApplication);
                        var app = new Process
                        {
                            StartInfo = { FileName = QuasaniaApplication, UseShellExecute = false },
                        };
                        
                        app.Start();
                        app.WaitForExit();
                    }
                    else
                    {
                        Log.Error("File does not exist: " + QuasaniaApplication);
                    }
                }
                else
                {
                    Log.Debug("There's already an active process named QUASANIA.Runner");
                }

                Thread.Sleep(CheckProcess * 1000);
            }
        }

        /// <summary>
        /// Compares the server's Last-Modified header from a HEAD request with the local
        /// executable's write time, and only downloads when the server copy is newer.
        /// </summary>
        private static void UpdatesWatcher(object sender, DoWorkEventArgs e)
        {

            // disable caching
            HttpWebRequest.DefaultCachePolicy = new HttpRequestCachePolicy(HttpRequestCacheLevel.NoCacheNoStore);

            while (true)
            {
                HttpWebRequest request = null;
                try
                {
                    // get lastwrite time of local exe
                    var localStamp = File.GetLastWriteTime(QuasaniaApplication);

                    // download with head for last modified
                    request = (HttpWebRequest)WebRequest.Create(Updates);
                    request.Method = "HEAD";
                    request.Timeout = 10000;

                    using (var response = (HttpWebResponse) request.GetResponse())
                    {

                        // compare dates
                        if (response.LastModified > localStamp)
                        {
                            Log.Info("Update detected. Proceed to download...");

                            // The marker must exist before the kill, or the process loop could
                            // restart the runner in the middle of the overwrite.
                            File.Create(Appupdate).Close();

                            // kill tray application
                            foreach (var process in Process.GetProcessesByName(AppName))
                            {
                                Log.Debug($"Closing process before update {process.ProcessName} pid {process.Id}");
                                process.Kill();
                                // Gives each killed process a second to exit before its files are
                                // overwritten.
                                Thread.Sleep(1000);
                            }

                            if (File.Exists("quasania.zip"))
                            {
                                File.Delete("quasania.zip");
                            }

                            // download zip
                            using (var client = new WebClient())
                            {
                                client.DownloadFile(Updates,"quasania.zip");
                            }

                            // exclude files
                            var excludes = new[]
                            {
                                "QUASANIA.Governor.exe", "QUASANIA.Governor.exe.config", "QUASANIA.Governor.pdb", "NLog.dll"
                            };

                            // extract files to
                            Log.Info("Decompress download");
                            var baseDir = Path.GetFullPath(AppDomain.CurrentDomain.SetupInformation.ApplicationBase);
                            // The trailing separator stops a sibling folder passing the prefix
                            // test, e.g. base C:\App and target C:\AppX\a.dll.
                            if (!baseDir.EndsWith(Path.DirectorySeparatorChar.ToString(), StringComparison.Ordinal))
                            {
                                baseDir += Path.DirectorySeparatorChar;
                            }
                            using (var archive = ZipFile.OpenRead("quasania.zip"))
                            {

                                foreach (var entry in archive.Entries)
                                {
                                    try
                                    {

                                        // skip excludes
                                        if (excludes.Contains(entry.Name))
                                        {
                                            continue;
                                        }

                                        // GetFullPath collapses ".." segments. For example, entry
                                        // ../x.dll under C:\App\ resolves to C:\x.dll, fails the
                                        // prefix test below and is skipped.
                                        var dest = Path.GetFullPath(Path.Combine(baseDir, entry.FullName));

                                        if (!dest.StartsWith(baseDir, StringComparison.OrdinalIgnoreCase))
                                        {
                                            Log.Error("Skipping archive entry outside the install folder: " + entry.FullName);
                                            continue;
                                        }

                                        Log.Debug("Updating file " + dest + "...");
                                        // Zip entries may sit in subfolders that don't exist yet;
                                        // for an entry that is a bare directory, File.Create then
                                        // fails and the per-entry catch logs it.
                                        Directory.CreateDirectory(Path.GetDirectoryName(dest));
                                        // File.Create truncates an existing file, so each entry
                                        // fully replaces its old copy.
                                        using (var outs = File.Create(dest))
                                        using (var ins = entry.Open())
                                        {
                                            ins.CopyTo(outs);
                                        }
                                    }
                                    catch (Exception ex)
                                    {
                                        Log.Error(ex, "Error writing decompressed file");
                                    }
                                }
                            }

                            // Removing the marker lets the process loop start the new runner
                            // within about 2 seconds.
                            File.Delete(Appupdate);


                        }
                        else
                        {
                            Log.Debug("Current version is up to date");
                        }
                    }

                    request.Abort();
                }
                catch(Exception ex)
                {
                    Log.Error(ex, "Error during update process");
                    // A failed update must not hold the process watcher back for good.
                    File.Delete(Appupdate);
                }
                finally
                {
                    // The finally block runs whether or not the try succeeded, so the request is
                    // also aborted when an exception is thrown.
                    request?.Abort();
                }

                Thread.Sleep(CheckUpdates * 1000);
            }
        }

        /// <summary>
        /// Wraps the shared Start/Stop pair so the service control manager drives the same worker
        /// as console mode.
        /// </summary>
        public class Service : ServiceBase
        {
            public Service()
            {
                // The name must be set before ServiceBase.Run receives the instance.
                ServiceName = Program.ServiceName;
            }

            protected override void OnStart(string[] args)
            {
                Start(args);
            }

            protected override void OnStop()
            {
                Stop();
            }
        }
    }
}
