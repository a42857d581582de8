/*
 * Nagios-facing endpoints. GET /nagios returns the running assembly version as a text banner, and
 * GET /nagios/disks lists each ready drive with its free bytes as JSON. Requests pass through the
 * shared before-hook, and errors go to the shared error logger.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using Nancy;
using NLog;
using Newtonsoft.Json;
using static QUASANIA.Server.Models.Nagios;

namespace QUASANIA.Server.Modules
{
    public class Nagios : NancyModule
    {
        public static Logger Log = LogManager.GetCurrentClassLogger();

        public Nagios()
        {
            // RetainCasing is a global Nancy setting, so JSON property names keep their PascalCase
            // in every module.
            Nancy.Json.JsonSettings.RetainCasing = true;
            Before += ctx => Shared.BeforeRequest(ctx, Log);
            OnError += (ctx, ex) => Shared.LogError(ctx, ex, Log);

            Get["/nagios"] = _ =>
            {
                Log.Info($"QUASANIA {Assembly.GetExecutingAssembly().GetName().Version}");
                return $"QUASANIA {Assembly.GetExecutingAssembly().GetName().Version}";
            };

            Get["/nagios/disks"] = _ =>
            {
                // Drives that are not ready are filtered out because reading their free space
                // would throw.
                var partitions = DriveInfo.GetDrives().Where(d => d.IsReady).Select(d => new Partition{Name = d.Name, Free = d.AvailableFreeSpace});
                Log.Debug(JsonConvert.SerializeObject(partitions));
                return Response.AsJson(partitions);
            };
        }
    }
}
