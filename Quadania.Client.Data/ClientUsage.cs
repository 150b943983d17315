using System;
using Quadania.Common;

namespace Quadania.Client.Data
{
    /// <summary>
    /// A single client session; an Ended of Globals.EmptyDate marks it as not yet closed.
    /// </summary>
    public class ClientUsage
    {
        public ClientUsage()
        {
            this.Started = Globals.EmptyDate;
            this.Ended = Globals.EmptyDate;
        }

        public int Id { get; set; }
        public DateTime Started { get; set; }
        public DateTime Ended { get; set; }
    }
}
