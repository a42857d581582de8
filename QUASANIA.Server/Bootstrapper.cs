/*
 * Registers as Nancy modules the types of this assembly, found by reflection when the host asks
 * for them.
 */
using System.Collections.Generic;
using System.Linq;
using Nancy;
using Nancy.Bootstrapper;

namespace QUASANIA.Server
{
    public class Bootstrapper : DefaultNancyBootstrapper
    {
        protected override IEnumerable<ModuleRegistration> Modules
        {
            get
            {
                // Only direct subclasses of NancyModule match, so a module inheriting through
                // another base class is never registered.
                return (from type in this.GetType().Assembly.GetTypes()
                        where type.BaseType == typeof (NancyModule)
                        select new ModuleRegistration(type));
            }
        }
    }
}
