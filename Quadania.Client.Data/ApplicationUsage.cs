using System;
using Quadania.Common;

namespace Quadania.Client.Data
{
    /// <summary>
    /// One process run by a user; Ended stays at Globals.EmptyDate while the run is still open.
    /// </summary>
    public class ApplicationUsage
    {
        public Guid ClientId { get; set; }
        public int Id { get; set; }
        public string Username { get; set; }
        public string Filename { get; set; }
        public int Pid { get; set; }
        public string FullPath { get; set; }
        public DateTime Started { get; set; }
        public DateTime Ended { get; set; }

        public ApplicationUsage()
        {
            this.Started = Globals.EmptyDate;
            this.Ended = Globals.EmptyDate;
        }
    }
}
