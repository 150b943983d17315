using System;

namespace Quadania.Client.Data
{
    /// <summary>
    /// Outcome of one task; PendingShutdown signals that a shutdown is still due.
    /// </summary>
    public class TaskResult
    {
        public string TaskName { get; set; }
        public Guid TaskId { get; set; }
        public bool Instant { get; set; }
        public bool Success { get; set; }
        public int ExitCode { get; set; }
        public string Message { get; set; }
        public bool PendingShutdown { get; set; }
    }
}
