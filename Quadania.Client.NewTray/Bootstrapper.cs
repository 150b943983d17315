/*
 * Builds the Ninject kernel that the App resolves everything from. log4net is configured first,
 * then each interface the tray uses is mapped to its concrete type. Services, repositories, view
 * model builders and helpers are transient, so each resolution gets a new instance. Navigation,
 * the page objects, the application model, the subscriber service and the UltraVNC command handler
 * are singletons shared by every consumer. Windows and their factories use Ninject's default
 * transient scope. Run must finish before anything is resolved.
 */
using System.Runtime.CompilerServices;

using Quadania.Client.Infrastructure.Commands;
using Quadania.Client.Infrastructure.CommandHandlers;
using Quadania.Client.Infrastructure.Services;
using Quadania.Client.Repository;
using Quadania.Client.Services;
using log4net.Config;

using Ninject;

using Quadania.Client.NewTray.Factories;
using Quadania.Client.NewTray.Interfaces.Factories;
using Quadania.Client.NewTray.Helpers;
using Quadania.Client.NewTray.Interfaces.Helpers;
using Quadania.Client.NewTray.Interfaces.ModelBuilder;
using Quadania.Client.NewTray.Interfaces.Models;
using Quadania.Client.NewTray.Interfaces.ViewModel;
using Quadania.Client.NewTray.Interfaces.Views;
using Quadania.Client.NewTray.ModelBuilder;
using Quadania.Client.NewTray.Models;
using Quadania.Client.NewTray.Navigation;
using Quadania.Client.NewTray.ViewModel;
using Quadania.Client.NewTray.Views;

namespace Quadania.Client.NewTray
{
    class Bootstrapper
    {
        public IKernel Run()
        {
            // Runs first so log4net reads its configuration from the application config before any
            // component that logs is created.
            XmlConfigurator.Configure();

            var container = new StandardKernel();

            container.Bind<ISystemService>().To<SystemService>()
                     .InTransientScope();

            container.Bind<ILocalRepository>().To<RegistryLocalRepository>()
                     .InTransientScope();

            // Ninject sets the ReadOnly property to true on each RestServerRepository after
            // constructing it, so every server repository this kernel hands out carries that flag.
            container.Bind<IServerRepository>().To<RestServerRepository>()
                     .InTransientScope().WithPropertyValue("ReadOnly", true);

            container.Bind<IInformationViewModelBuilder>().To<InformationViewModelBuilder>()
                     .InTransientScope();
            container.Bind<IUserDetailsViewModelBuilder>().To<UserDetailsViewModelBuilder>()
                     .InTransientScope();
            container.Bind<ISystemControlViewModelBuilder>().To<SystemControlViewModelBuilder>()
                     .InTransientScope();
            container.Bind<IApplicationsViewModelBuilder>().To<ApplicationsViewModelBuilder>()
                     .InTransientScope();
            container.Bind<IRestartViewModelBuilder>().To<RestartViewModelBuilder>()
                     .InTransientScope();
            container.Bind<IEnergySaveViewModelBuilder>().To<EnergySaveViewModelBuilder>()
                     .InTransientScope();
            container.Bind<IMessagesViewModelBuilder>().To<MessagesViewModelBuilder>()
                     .InTransientScope();
            container.Bind<IDialogHelper>().To<DialogHelper>()
                     .InTransientScope();

            container.Bind<IEmailHelper>().To<EmailHelper>()
                     .InTransientScope();
            container.Bind<ISettingsHelper>().To<SettingsHelper>()
                     .InTransientScope();

            // One navigation instance is shared, so every page and view model that injects
            // INavigation drives the same navigation state.
            container.Bind<INavigation>().To<Navigation.Navigation>()
                     .InSingletonScope();

            // Bindings with no scope call fall back to Ninject's transient scope. Each request for
            // a window, window factory or IWorker builds a new object, so two consumers of IWorker
            // get two separate workers.
            container.Bind<IMainWindowFactory>().To<MainWindowFactory>();

            container.Bind<IShellViewModel>().To<ShellViewModel>()
                     .InTransientScope();

            container.Bind<IMainWindow>().To<MainWindow>();
            container.Bind<IRestartWindow>().To<Restart>();
            container.Bind<IEnergySaveWindow>().To<EnergySave>();
            container.Bind<IMessageWindow>().To<Message>();


            container.Bind<IRestartWindowFactory>().To<RestartWindowFactory>();
            container.Bind<IEnergySaveWindowFactory>().To<EnergySaveWindowFactory>();
            container.Bind<IMessageWindowFactory>().To<MessageWindowFactory>();
            container.Bind<IWorker>().To<Worker>();


            // The page objects are singletons, so the same page instance, with its view model
            // already attached, is returned each time the page is resolved.
            container.Bind<IInformation>().To<Information>()
                     .InSingletonScope();
            container.Bind<ISystemControl>().To<SystemControl>()
                     .InSingletonScope();
            container.Bind<IApplications>().To<Applications>()
                     .InSingletonScope();
            container.Bind<INotification>().To<Notification>()
                     .InSingletonScope();
            container.Bind<IUserDetails>().To<UserDetails>()
                     .InSingletonScope();
            container.Bind<IPostponeInstallationWindow>().To<PostponeInstallation>();
            container.Bind<IPostponeViewModelBuilder>().To<PostponeViewModelBuilder>().InTransientScope();

            container.Bind<IPostponeWindowFactory>().To<PostponeWindowFactory>();
            container.Bind<IInstallationProgressWindowFactory>().To<InstallationProgressWindowFactory>();
            container.Bind<IInstallationProgressWindow>().To<InstallationProgress>();
            container.Bind<ICloseProcessesWindowFactory>().To<CloseProcessesWindowFactory>();
            container.Bind<ICloseProcessesWindow>().To<CloseProcesses>();
            
            // Every consumer of IApplicationModel, including the Applications page, gets the same
            // instance.
            container.Bind<IApplicationModel>().To<ApplicationModel>()
                     .InSingletonScope();

            container.Bind<ISubscriberService>().To<SubscriberService>()
                    .InSingletonScope();
            // The StartUltraVncCommand handler is a singleton, so one handler object serves every
            // resolution of that command handler type.
            container.Bind<ICommandHandler<StartUltraVncCommand>>().To<StartUltraVncCommandHandler>()
                     .InSingletonScope();
            // Returned to App, which stores it and resolves the settings helper and main window
            // factory from it.
            return container;
        }
    }
}
