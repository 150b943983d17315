/*
 * Carries a computer id, a user name and the list of application ids requested for that client.
 */
using System;
using System.Collections.Generic;

namespace Quadania.Common.DataContract
{
	public class AddClientRequestData
	{
		public List<Guid> applicationIds { get; set; }

		public Guid computerId { get; set; }

		public string userName { get; set; }
	}
}
