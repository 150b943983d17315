/*
 * Starts the WPF tray application. OnStartup runs the Bootstrapper to build the Ninject kernel,
 * sets the localized text culture from the settings helper, and then asks the main window factory
 * to create the window. The two global exception handlers are hooked in the constructor, so they
 * are in place before startup. They log through the kernel's logger once the kernel exists.
 */
using System;
using System.Windows;
using System.Windows.Threading;

using Ninject;
using Ninject.Extensions.Logging;
using Quadania.Client.NewTray.Exceptions;
using Quadania.Client.NewTray.Interfaces.Helpers;
using Quadania.Client.NewTray.Interfaces.Factories;
using Quadania.Client.NewTray.Resources;

namespace Quadania.Client.NewTray
{
    public partial class App : Application
    {
        /// <summary>
        /// Set right after the kernel is built. Until then, dispatcher exceptions other than
        /// ComputerIdException stay unhandled and end the app.
        /// </summary>
        private bool bootstrapped = false;
        private IKernel kernel;
        public App()
        {
            
            AppDomain.CurrentDomain.UnhandledException += UnhandledExceptionHandler;
            Dispatcher.UnhandledException += OnDispatcherUnhandledException;
        }

        private void UnhandledExceptionHandler(object sender, UnhandledExceptionEventArgs args)
        {
            var e = (Exception) args.ExceptionObject;

            // An AppDomain unhandled exception cannot be marked handled, so this only logs it
            // before the process ends; before the kernel exists there is no logger.
            kernel?.Get<ILoggerFactory>().GetCurrentClassLogger().Fatal(e, ""); 
        }

        private void OnDispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
        {
            kernel?.Get<ILoggerFactory>().GetCurrentClassLogger().Error(e.Exception, "");
            
            if (e.Exception is ComputerIdException)
            {
                e.Handled = true;
            }
            else
            {
                // Once bootstrapped, any dispatcher exception is logged and marked handled so the
                // UI keeps running. This includes exceptions thrown while setting the culture or
                // creating the main window.
                if (bootstrapped)
                {
                    e.Handled = true;
                }
            }
        }

        protected override void OnStartup(StartupEventArgs e)
        {
            var bootstrapper = new Bootstrapper();

            kernel = bootstrapper.Run();
            bootstrapped = true;

            LocalizedText.Culture = kernel.Get<ISettingsHelper>().GetCulture();

            kernel.Get<IMainWindowFactory>().CreateWindow();

        }
    }
}
