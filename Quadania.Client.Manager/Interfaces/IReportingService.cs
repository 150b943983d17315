using System;

namespace Quadania.Client.Manager.Interfaces
{
    /// <summary>
    /// Declares a service with Start and Stop whose client id can only be set, never read.
    /// </summary>
    public interface IReportingService
    {
            Guid ClientId { set; }

            void Start();

            void Stop();
    }
}
