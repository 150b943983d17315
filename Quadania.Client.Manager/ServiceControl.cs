using System.Diagnostics;
using System.ServiceProcess;
using System.Threading;
using Ninject;
using Ninject.Extensions.Logging;
using Quadania.Client.Manager.Interfaces;

namespace Quadania.Client.Manager
{
    public class ServiceControl : ServiceBase, IServiceControl
    {
        private readonly IWorker _worker;
        private Thread _workerThread;

        private readonly ILogger _logger;

        /// <summary>
        /// Runs as a console app when started interactively, otherwise under the service control
        /// manager.
        /// </summary>
        static void Main(string[] args)
        {
            var core = new StandardKernel(new ManagerModule());

            var serviceControl = core.Get<ServiceControl>();

            if (System.Environment.UserInteractive)
            {
                serviceControl.Start(args);
                System.Console.WriteLine("* Started, press a key to stop");
                System.Console.ReadKey();
                serviceControl.Stop();
                System.Console.WriteLine("* Stopping");
            }
            else
            {
                ServiceBase.Run(serviceControl);
            }
        }

        public ServiceControl(ILogger logger, IWorker worker)
        {
            CanPauseAndContinue = false;
            CanStop = true;
            AutoLog = false;

            _logger = logger;

            _worker = worker;
        }

        public void Start(string[] args)
        {
            OnStart(args);
        }

        public void Stop()
        {
            OnStop();
        }

        [DebuggerStepThrough]
        protected override void OnStart(string[] args)
        {
            _logger.Info("Starting up");

            // The worker runs on its own thread so OnStart returns quickly to the service control
            // manager.
            _workerThread = new Thread(_worker.Start)
            {
                Name = "quadaNiaWorker"
            };

            _workerThread.Start();
        }

        [DebuggerStepThrough]
        protected override void OnStop()
        {
            _logger.Info("About to stop");
            // Only signals the worker; the worker thread is not joined here.
            _worker.Stop();
        }
    }
}
