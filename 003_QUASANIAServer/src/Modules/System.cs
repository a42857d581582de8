using NLog;
using Nancy;

namespace QUASANIA.Server.Modules
{
    public class System : NancyModule
    {
        public static Logger Log = LogManager.GetCurrentClassLogger();

        public System()
        {
            Get["/system/"] = p => Response.AsJson("OK");
        }
        
    }
}
