/*
 * Declares a disposable worker for one platform and computer id that runs asynchronously and
 * signals completion through the BackgroundWorker-style RunWorkerCompleted event.
 */
using Quadania.Common.DataContract;
using System;
using System.ComponentModel;

namespace Quadania.Client.Manager.Interfaces
{
    /// <summary>
    /// Subscribe to RunWorkerCompleted before calling RunWorkerAsync.
    /// </summary>
    public interface IOffsiteWorker : IDisposable
    {
        Guid ComputerId { get; set;  }
        PlatformData Platform { get; set; }

        event RunWorkerCompletedEventHandler RunWorkerCompleted;

        void RunWorkerAsync();
    }
}
