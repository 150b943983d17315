/*
 * Sends one log entry to the server: arguments are parsed first, a Ninject kernel supplies both
 * repositories, and the ComputerId setting from the local repository tags the entry.
 */
using Ninject;
using System;
using System.Reflection;
using Quadania.Client.Repository;

namespace Quadania.Client.Logger
{
    public static class Program
    {
        private static void Main(string[] args)
        {
            ArgumentParser ap = new ArgumentParser();
            (int logLevel, string message, Guid applicationId) = ap.ParseArguments(args);

            // Wire up dependencies
            IKernel kernel = new StandardKernel();
            // Scanning this assembly picks up the Bindings module, which must load before either
            // repository is requested.
            kernel.Load(Assembly.GetExecutingAssembly());

            var localRepository = kernel.Get<ILocalRepository>();
            var serverRepository = kernel.Get<IServerRepository>();
            string computerIdStr = localRepository.GetSetting("ComputerId", false);
            // Without a stored ComputerId nothing is sent, and the program returns normally.
            if (string.IsNullOrEmpty(computerIdStr))
            {
                Console.WriteLine("Missing ComputerId");
                return;
            }

            Guid computerId = new Guid(computerIdStr);
            try
            {
                serverRepository.Log(logLevel, message, computerId, applicationId, null);
            }
            catch (Exception e)
            {
                // Server failures are printed rather than rethrown.
                Console.WriteLine(e.ToString());
            }
        }
    }
}
