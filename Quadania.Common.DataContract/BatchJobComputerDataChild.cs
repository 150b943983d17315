/*
 * Links a batch job and a computer to one group, application or task id. Two flags mark whether
 * that link is to be removed or its status set.
 */
using System;
using System.ComponentModel.DataAnnotations;

namespace Quadania.Common.DataContract
{
	public class BatchJobComputerDataChild
	{
		[Required]
		public Guid BatchJobId { get; set; }

		[Required]
		public Guid ComputerId { get; set; }

		[Required]
		public Guid Id { get; set; }

		[Required]
		public bool Remove { get; set; }

		[Required]
		public bool SetStatus { get; set; }
	}
}
