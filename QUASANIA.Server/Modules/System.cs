/*
 * Answers GET /system/ with a fixed JSON "OK" string and nothing else.
 */
using NLog;
using Nancy;

namespace QUASANIA.Server.Modules
{
    public class SystemModule : NancyModule
    {
        public static Logger Log = LogManager.GetCurrentClassLogger();

        public SystemModule()
        {
            Get["/system/"] = p => Response.AsJson("OK");
        }
        
    }
}
