/*
 * The class is marked DataContract, so DataContractSerializer writes only the six DataMember
 * properties; a property added without DataMember is left out of the serialized form.
 */
using System;
using System.Runtime.Serialization;

namespace Quadania.Common.DataContract
{
	[DataContract]
	public class PlatformListData
	{
		[DataMember]
		public Guid Id { get; set; }

		[DataMember]
		public string Name { get; set; }

		[DataMember]
		public string Description { get; set; }

		[DataMember]
		public int Type { get; set; }

		[DataMember]
		public bool Visible { get; set; }

		[DataMember]
		public bool Selected { get; set; }
	}
}
