/*
 * Records one remote session for a computer: who started it and when, the connect command and
 * parameters, a session key and the settings text.
 */
using System;

namespace Quadania.Common.DataContract
{
    public class UltraVncSession
    {
		public Guid ComputerId { get; set; }
		public string UserName { get; set; }
		public string ConnectCommand { get; set; }
		public string ConnectParameters { get; set; }
		public string SessionKey { get; set; }
		public string Settings { get; set; }
		public Guid StartedByUserId { get; set; }
		public DateTime CreatedTime { get; set; }
    }
}
