/*
 * Summarizes an organization with its number, name, description and total and active computer
 * counts. DataContractSerializer writes only [DataMember] properties, and all six are marked.
 */
using System.Runtime.Serialization;

namespace Quadania.Common.DataContract
{
	[DataContract]
	public class OrganizationDetailData
	{
		[DataMember]
		public System.Guid Id { get; set; }

		[DataMember]
		public int Number { get; set; }

		[DataMember]
		public string Name { get; set; }

		[DataMember]
		public string Description { get; set; }

		[DataMember]
		public int TotalComputers { get; set; }

		[DataMember]
		public int ActiveComputers { get; set; }
	}
}
