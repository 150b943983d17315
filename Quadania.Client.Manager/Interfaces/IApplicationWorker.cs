/*
 * Declares a disposable worker that carries an application, a computer id, a user name and SID,
 * install flags and a result. It runs through RunWorkerAsync and signals completion with the
 * RunWorkerCompleted event, which uses the BackgroundWorker completion handler type.
 */
using System;
using System.ComponentModel;
using Quadania.Client.Data;
using Quadania.Client.Services;
using Quadania.Common.DataContract;

namespace Quadania.Client.Manager.Interfaces
{
    public interface IApplicationWorker : IDisposable
    {
        bool AbortInstallation { get; set; } 

        ApplicationData Application { get; set; }

        Guid ComputerId { get; set; }

        bool DoNotCleanMountDir { get; set; }
        
        ApplicationResult Result { get; set; }

        ISystemService SystemService { get; }
        
        int? ProcessId { get; set; }

        bool IsRunning { get; }

        string Sid { get; set; }

        string Username { get; set; }

        event RunWorkerCompletedEventHandler RunWorkerCompleted; 

        void RunWorkerAsync();
    }
}
