using Quadania.Common.DataContract;
using System;
using System.ComponentModel;
using Quadania.Client.Data;

namespace Quadania.Client.Manager.Interfaces
{
    /// <summary>
    /// Declares a worker for one task and computer id that runs asynchronously, reports its busy
    /// state through IsBusy, and exposes its result and a no-restart flag.
    /// </summary>
    public interface ITaskWorker
    {
        Guid ComputerId { get; set; }

        bool DoNotRestart { get; set; }

        TaskResult Result { get; set; }

        TaskData Task { get; set; }

        bool IsBusy();

        event RunWorkerCompletedEventHandler RunWorkerCompleted;

        void RunWorkerAsync(); 
    }
}
