/*
 * Has the same shape as WorkData except that Application is an ApplicationDataWCF, so one cannot
 * be assigned to the other directly.
 */
using System;
using System.Collections.Generic;

namespace Quadania.Common.DataContract
{
	public class WorkDataWCF
	{
		public ApplicationDataWCF Application { get; set; }
		public List<TaskData> Tasks { get; set; }
		public int UpdateFrequency { get; set; }
		public bool OnPremises { get; set; }
		public DateTime ServerTime { get; set; }
	}
}
