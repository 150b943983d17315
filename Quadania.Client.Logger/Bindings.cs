/*
 * Maps local settings to the registry repository and server calls to the REST repository, whose
 * ReadOnly property is set true.
 */
using Ninject.Modules;
using Quadania.Client.Repository;

namespace Quadania.Client.Logger
{
    public class Bindings : NinjectModule
    {
        public override void Load()
        {
            Bind<ILocalRepository>().To<RegistryLocalRepository>().InTransientScope();
            Bind<IServerRepository>().To<RestServerRepository>().InTransientScope().WithPropertyValue("ReadOnly", true);
        }
    }
}
