/*
 * Pairs a computer id with a list of removed application entries.
 */
using System;
using System.Collections.Generic;

namespace Quadania.Common.DataContract
{
	public class ReportRemovedApplicationsData
	{
		public Guid computerId { get; set; }
		public List<MeteringApplicationData> applications { get; set; }
	}
}
