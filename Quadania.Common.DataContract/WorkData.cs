/*
 * Bundles one application record with a task list, an update frequency, an on-premises flag and
 * the server time.
 */
using System;
using System.Collections.Generic;

namespace Quadania.Common.DataContract
{
	public class WorkData
	{
		public ApplicationData Application { get; set; }
		public List<TaskData> Tasks { get; set; }
		public int UpdateFrequency { get; set; }
		public bool OnPremises { get; set; }
		public DateTime ServerTime { get; set; }
	}
}
