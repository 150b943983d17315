/*
 * Records one change set against a parent object, with the acting user, creation time,
 * description, acceptance flag and number of changes. ParentType and Operation are short codes
 * whose values this type does not define.
 */
using System;

namespace Quadania.Common.DataContract
{
	public class ChangeSetData
	{
		public int Id { get; set; }

		public Guid OrganizationId { get; set; }

		public Guid ParentId { get; set; }

		public short ParentType { get; set; }

		public short Operation { get; set; }

		public Guid UserId { get; set; }

		public DateTime Created { get; set; }

		public string Description { get; set; }

		public bool Accepted { get; set; }
		
		public int NumberOfChanges { get; set; }
	}
}
