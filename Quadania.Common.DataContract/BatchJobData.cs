/*
 * Defines a scheduled batch job owned by an organization and a user. Verified and Executed are
 * plain DateTime values, so an unset one reads DateTime.MinValue, not null. Required on the Guid,
 * bool and DateTime members is met by any value, because RequiredAttribute rejects only null and
 * empty strings.
 */
using System;
using System.ComponentModel.DataAnnotations;

namespace Quadania.Common.DataContract
{
    public class BatchJobData
    {
		public Guid Id { get; set; }

		[Required]
		[StringLength(64)]
		public string Name { get; set; }

		[StringLength(512)]
		public string Description { get; set; }

		[Required]
		public Guid OrganizationId { get; set; }

		[Required]
		public Guid UserId { get; set; }

		[Required]
		public bool CreateComputer { get; set; }

		[Required]
		public DateTime Scheduled { get; set; }

		public DateTime Verified { get; set; }

		public DateTime Executed { get; set; }

		[Required]
		public bool Deleted { get; set; }
	}
}
