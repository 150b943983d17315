/*
 * Holds an organization's ApplyWsus flag and an integer Status for client settings.
 */
namespace Quadania.Common.DataContract
{
	public class ClientSettingsData
	{
		public System.Guid OrganizationId { get; set; }

		public bool ApplyWsus { get; set; }

		public int Status { get; set; }
	}
}
