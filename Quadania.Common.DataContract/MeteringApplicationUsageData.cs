/*
 * Records one usage span of a metered application on a computer by a user, with start, end and
 * report times. ApplicationId is an int, the same type as MeteringApplicationData.Id.
 */
using System;
using System.ComponentModel.DataAnnotations;

namespace Quadania.Common.DataContract
{
	public class MeteringApplicationUsageData
	{
		[Required]
		public Guid ComputerId { get; set; }

		[Required]
		public int ApplicationId { get; set; }

		[Required]
		[StringLength(128)]
		public string Username { get; set; }

		[Required]
		public DateTime Reported { get; set; }

		[Required]
		public DateTime Started { get; set; }

		[Required]
		public DateTime Ended { get; set; }
	}
}
