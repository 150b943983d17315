/*
 * Carries a computer id together with a severity and message to log.
 */
using System;

namespace Quadania.Common.DataContract
{
	public class LogToDBData
	{
		public Guid computerId { get; set; }

		public int severity { get; set; }

		public string message { get; set; }
	}
}
