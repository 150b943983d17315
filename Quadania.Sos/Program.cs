using System;
using System.Windows.Forms;
using log4net.Config;
using Ninject;
using Quadania.Client.Services;
using Quadania.Sos.Repository;

namespace Quadania.Sos
{
    internal static class Program
    {
        [STAThread]
        private static void Main()
        {
            // Configured before the kernel builds the form, so its constructors can already log.
            XmlConfigurator.Configure();
            Application.Run(CreateKernel().Get<MainForm>());
        }

        /// <summary>
        /// Each call gives a fresh kernel; singletons are shared only within one kernel.
        /// </summary>
        internal static IKernel CreateKernel()
        {
            var kernel = new StandardKernel();
            kernel.Bind<ISystemService>().To<SystemService>().InSingletonScope();
            kernel.Bind<IServerRepository>().To<RestServerRepository>().InSingletonScope();
            kernel.Bind<IFileHandler>().To<FileHandler>().InSingletonScope();
            return kernel;
        }
    }
}
