/*
 * Gathers the data for a mail about a request: the user and their manager, each with user name,
 * name and email, plus the application and a Status byte.
 */
using System;

namespace Quadania.Common.DataContract
{
    public class MailData
    {
		public Guid RequestId { get; set; }
		
		public string UserName { get; set; }

		public Guid OrganizationId { get; set; }

		public string Name { get; set; }

		public string Email { get; set; }

		public string ManagerUserName { get; set; }

		public string ManagerName { get; set; }

		public string ManagerEmail { get; set; }

		public Guid ApplicationId { get; set; }

		public string ApplicationName { get; set; }

		public byte Status { get; set; }
	}
}
