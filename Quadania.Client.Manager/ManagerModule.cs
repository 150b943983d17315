/*
 * Registers the client manager's Ninject bindings, mapping each service, repository, handler and
 * worker interface to its concrete class, after loading log4net configuration from the
 * application's XML configuration.
 */
using Ninject.Modules;
using Quadania.Client.Manager.Interfaces;
using Quadania.Client.Repository;
using Quadania.Client.Services;
using Quadania.Client.Infrastructure.Services;

namespace Quadania.Client.Manager
{
    public class ManagerModule : NinjectModule
    {
        public override void Load()
        {
            // Runs first in Load, so logging is configured before any bound type is resolved.
            log4net.Config.XmlConfigurator.Configure();

            // No binding sets a scope, so Ninject's default transient scope creates a new instance
            // for each resolution.
            this.Bind<IServiceControl>().To<ServiceControl>();

            this.Bind<IWorker>().To<Worker>();

            //Services
            this.Bind<ISystemService>().To<SystemService>();

            //Repositories
            this.Bind<IServerRepository>().To<RestServerRepository>();
            this.Bind<ILocalRepository>().To<RegistryLocalRepository>();
            this.Bind<ILocalDbRepository>().To<DbLocalRepository>();
            this.Bind<IOfflineHandler>().To<OfflineHandler>();
            this.Bind<IFileShareHandler>().To<FileShareHandler>();
            this.Bind<IDownloader>().To<Downloader>();
            // InventoryHandler receives the IServerRepository bound above, that is,
            // RestServerRepository.
            this.Bind<IInventoryHandler>().To<InventoryHandler>();

            // Applications
            this.Bind<IApplicationWorker>().To<ApplicationWorker>();
            this.Bind<IApplicationInventoryService>().To<ApplicationInventoryService>();
            this.Bind<IApplicationUsageService>().To<ApplicationUsageService>();
            this.Bind<IReportingService>().To<ReportingService>();

            //Operative Workers
            this.Bind<IOffsiteWorker>().To<OffsiteWorker>();
            this.Bind<ITaskWorker>().To<TaskWorker>();

            //Remote Assistance
            this.Bind<IPublisherService>().To<PublisherService>();
        }
    }
}
