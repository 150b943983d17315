using System;

namespace Quadania.Client.Data
{
    /// <summary>
    /// Outcome of one application action reported back, including how any reboot is handled.
    /// </summary>
    public class ApplicationResult
    {
        public int Action { get; set; }
        public string ApplicationName { get; set; }
        public Guid ApplicationId { get; set; }
        public int ExitCode { get; set; }
        public string Message { get; set; }
        public RebootMode RebootMode { get; set; }
        public bool InstallInUserContext { get; set; }
        public string Sid { get; set; }
        public string Username { get; set; }

        public ApplicationResult()
        {
            // Defaults to no reboot, so a result without an explicit mode never triggers one.
            this.RebootMode = RebootMode.NoReboot;
        }
    }

    /// <summary>
    /// Byte-backed; stored values must stay 0 to 2.
    /// </summary>
    public enum RebootMode : byte
    {
        NoReboot = 0,
        ByProgram = 1,
        ByQuadania = 2,
        // The names the manager uses: Enforced = the program reboots, Automatic = the service reboots.
        None = NoReboot,
        Enforced = ByProgram,
        Automatic = ByQuadania
    }
}
