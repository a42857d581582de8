/*
 * Request and response shapes for the Windows update endpoints: the requested reboot time, and
 * each installed hotfix.
 */
using System;

namespace QUASANIA.Server.Models
{
    public class Windows
    {
        public class ScheduleWindowsUpdate
        {
            public DateTime Reboot { get; set; }
        }

        public class Update
        {
            public string Description { get; set; }
            public string HotFixId { get; set; }
            public DateTime InstalledOn { get; set; }
        }
    }
}
