/*
 * Declares a service that is started with a string-keyed dictionary of objects and later stopped.
 */
using System.Collections.Generic;

namespace Quadania.Client.Manager.Interfaces
{
    public interface IApplicationInventoryService
    {
        void Start(Dictionary<string, object> filenamesToFind);

        void Stop();
    }
}
