/*
 * Carries one ready drive's name and its free bytes for the disk listing.
 */
namespace QUASANIA.Server.Models
{
    public class Nagios
    {
        public class Partition
        {
            public string Name { get; set; }
            public long Free { get; set; }
        }
    }
}
