/*
 * Identifies the user, the organization and a caller string behind a request.
 */
using System;

namespace Quadania.Common.DataContract
{
    public class ContextData
    {
		public Guid UserId { get; set; }

		public Guid OrganizationId { get; set; }

		public string Caller { get; set; }
	}
}
