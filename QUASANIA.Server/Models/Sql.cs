/*
 * Plain data shapes for SQL-related payloads. They cover a per-session activity row, a database
 * name with an optional size, and database settings that extend it with a password and mode flags.
 */
namespace QUASANIA.Server.Models
{
    public class Sql
    {
        public class Nagios
        {
            public int SPID { get; set; }
            public string Status { get; set; }
            public string Login { get; set; }
            public string DbName { get; set; }
            public int CpuTime { get; set; }
            public int DiskIo { get; set; }
        }
        public class Database
        {
            public string Name { get; set; }
            /// <summary>
            /// Size and the flags are nullable, so null is a separate state from zero or false.
            /// </summary>
            public long? Size { get; set; }
        }
        public class DatabaseSettings : Database
        {
            public string Password { get; set; }
            public bool? SingleUserMode { get; set; }
            public bool? ReadOnly { get; set; }
        }
    }
}
