/*
 * Serves GET /hardware/ by reading the BIOS serial number through WMI and returning it as JSON. A
 * WMI failure is logged, and the device is still returned with whatever serial was read.
 */
using System;
using System.Management;
using Nancy;
using NLog;

namespace QUASANIA.Server.Modules
{
    public class Hardware : NancyModule
    {
        public static Logger Log = LogManager.GetCurrentClassLogger();

        public Hardware()
        {
            Get["/hardware/"] = p =>
            {
                var device = new Models.Hardware.Device();
                try
                {
                    var searcher = new ManagementClass("Win32_Bios");
                    foreach (ManagementObject mo in searcher.GetInstances())
                    {
                        // With several BIOS instances the last serial wins, and a null property
                        // value throws into the catch below.
                        device.Serial = mo.Properties["Serialnumber"].Value.ToString().Trim();
                    }
                }
                catch (Exception ex)
                {
                    Log.Error(ex, "Error getting Dell Service Tag");
                }

                return Response.AsJson(device);
            };
        }
    }
}
