/*
 * Holds two one-character string constants, MachineAssign and UserAssign, in a class that cannot
 * be instantiated.
 */
using Quadania.Common;
using Quadania.Common.DataContract;

namespace Quadania.Client.Manager
{
    internal sealed class MsiAdvertiseProductFlag
    {
        private MsiAdvertiseProductFlag() { }
        public static readonly string MachineAssign = ((char)0).ToString();
        public static readonly string UserAssign = ((char)1).ToString();
    }
}
