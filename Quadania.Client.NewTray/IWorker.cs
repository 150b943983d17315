/*
 * Background worker contract: listeners subscribe to events for restarts, energy shutdown, status
 * changes, postponable applications, installation progress and processes to close. The progress
 * pair shares one argument type, and so does the close-processes pair. Write-only properties
 * supply identity and context, and Start and Stop run or halt the worker.
 */
using System;

namespace Quadania.Client.NewTray
{
    public interface IWorker
    {
        event EventHandler<Worker.RestartArgs> ApplicationChangeRestart;
        event EventHandler<Worker.EnergyArgs> EnergyShutdown;
        event EventHandler<Worker.StatusChangedArgs> StatusChanged;
        event EventHandler<Worker.PostponeApplicationArgs> PostponableApplication;
        event EventHandler<Worker.InstallationProgressArgs> InstallationProgress;
        event EventHandler<Worker.InstallationProgressArgs> InstallationProgressClose;
        event EventHandler<Worker.CloseProcessesArgs> CloseProcesses;
        event EventHandler<Worker.CloseProcessesArgs> CloseProcessesClose; 
        Guid OrganizationId { set; }
        Guid ComputerId { set; }
        string Username { set; }
        string ServiceName { set; }
        DateTime UserClosedProcessesDialogAt { set; }

        void Start();
        void Stop();
    }
}
