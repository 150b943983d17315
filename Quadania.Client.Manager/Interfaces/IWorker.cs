/*
 * Declares a worker with Start, Stop, a main loop and usage metering.
 */
namespace Quadania.Client.Manager.Interfaces
{
    public interface IWorker
    {
        void MainLoop();

        void Start();

        void Stop();

        void UsageMetering();
    }
}
