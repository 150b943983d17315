/*
 * Carries a log level and message tied to a computer, an application and a user name.
 */
using System;

namespace Quadania.Common.DataContract
{
	public class LogData
	{
		public int level { get; set; }

		public string message { get; set; }

		public Guid computerId { get; set; }

		public Guid applicationId { get; set; }

		public string username { get; set; }
	}
}
