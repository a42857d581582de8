using Nancy.Hosting.Self;
using NLog;
using System;
using System.Configuration;
using System.Reflection;

namespace QUASANIA.Server
{
    public class Worker
    {
        private NancyHost _host;
        private bool _isRunning;
        private static readonly Logger Log = LogManager.GetCurrentClassLogger();

        public Worker()
        {
            this._isRunning = false;
        }

        public void Start()
        {
            Log.Debug("Starting Tornado Windows Manager "+this.Version()+" in app domain '" + AppDomain.CurrentDomain.FriendlyName + "'...");
            // This fails at startup, since BeforeRequest would otherwise reject every request.
            if (System.Configuration.ConfigurationManager.AppSettings["Authorization"] == null)
            {
                throw new Exception("AppSettings contains no 'Authorization'. Shutting down...");
            }

            var hostConfigs = new HostConfiguration()
            {
                UrlReservations = new UrlReservations() { CreateAutomatically = true },
                RewriteLocalhost = true
            };

            _host = new NancyHost(new Bootstrapper(), hostConfigs, new Uri("https://localhost:7575"));
            Log.Info("Start web server https://localhost:7575");
            _host.Start();
            // The flag is set only after Start returns, so a failed start leaves IsRunning false.
            _isRunning = true;
        }

        public void Stop()
        {
            Log.Debug("Stopping Tornado Windows Manager...");
            _host.Dispose();
            _isRunning = false;
        }

        public string Version()
        {
            return $"v.{Assembly.GetExecutingAssembly().GetName().Version}";
        }

        public bool IsRunning()
        {
            return _isRunning;
        }
    }
}
