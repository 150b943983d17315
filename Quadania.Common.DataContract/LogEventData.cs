/*
 * Records one event with its severity, event type, message, time, application id and user name.
 */
using System;

namespace Quadania.Common.DataContract
{
    public class LogEventData
    {
		public int Severity { get; set; }

		public int EventType { get; set; }

		public string Message { get; set; }
		
		public DateTime Time { get; set; }

		public Guid ApplicationId { get; set; }

		public string UserName { get; set; }
	}
}
