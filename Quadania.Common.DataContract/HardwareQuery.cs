/*
 * Describes a hardware query as a class name, a condition string and a list of IntStringData
 * properties.
 */
using System.Collections.Generic;

namespace Quadania.Common.DataContract
{
    public class HardwareQuery
    {
        public string Class { get; set; }

        public string Condition { get; set; }

        public List<IntStringData> Properties { get; set; }
    }
}
