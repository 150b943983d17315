/*
 * Reports whether a task on a computer succeeded, along with a message.
 */
using System;

namespace Quadania.Common.DataContract
{
	public class InstantTaskReportData
	{
		public Guid computerId { get; set; }

		public Guid taskId { get; set; }

		public bool success { get; set; }

		public string message { get; set; }
	}
}
