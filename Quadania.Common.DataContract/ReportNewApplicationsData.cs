/*
 * Pairs a computer id with a list of newly reported application entries.
 */
using System;
using System.Collections.Generic;

namespace Quadania.Common.DataContract
{
	public class ReportNewApplicationsData
	{
		public Guid computerId { get; set; }
		public List<MeteringApplicationData> applications { get; set; }
	}
}
