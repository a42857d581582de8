/*
 * Holds the BIOS serial number that the hardware endpoint returns as JSON.
 */
namespace QUASANIA.Server.Models
{
    public class Hardware
    {
        public class Device
        {
            public string Serial { get; set; }
        }
    }
}
