/*
 * Pairs a computer id with the list of application usage entries reported for it.
 */
using System;
using System.Collections.Generic;

namespace Quadania.Common.DataContract
{
	public class ReportApplicationUsageData
	{
		public Guid computerId { get; set; }
		public List<MeteringApplicationUsageData> applicationUsage { get; set; }
	}
}
