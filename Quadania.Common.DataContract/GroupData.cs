/*
 * Carries one group record: id, a required name of at most 64 characters, an optional description
 * of up to 512, a required source of up to 64, the owning organization and a deleted flag.
 */
using System;
using System.ComponentModel.DataAnnotations;

namespace Quadania.Common.DataContract
{
    public class GroupData
    {
        public Guid Id { get; set; }

		[Required]
        [StringLength(64)]
        public string Name { get; set; }

        [StringLength(512)]
        public string Description { get; set; }

		[Required]
		[StringLength(64)]
		public string Source { get; set; }

		public Guid OrganizationId { get; set; }

		public bool Deleted { get; set; }
	}
}
