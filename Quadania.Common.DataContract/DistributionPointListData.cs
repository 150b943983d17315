/*
 * Holds a distribution point's id, name, location, description, default flag and a Selected flag.
 * Because the type is a [DataContract], DataContractSerializer writes only properties marked
 * [DataMember], and all six are marked.
 */
using System.Runtime.Serialization;

namespace Quadania.Common.DataContract
{
    [DataContract]
    public class DistributionPointListData
    {
        [DataMember]
        public System.Guid Id { get; set; }
        [DataMember]
        public string Name { get; set; }
        [DataMember]
        public string Location { get; set; }
        [DataMember]
        public string Description { get; set; }
        [DataMember]
        public bool Standard { get; set; }
        [DataMember]
        public bool Selected { get; set; }
    }
}
