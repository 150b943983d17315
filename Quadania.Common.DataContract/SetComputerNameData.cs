/*
 * Pairs a computer id with a new computer name string.
 */
using System;

namespace Quadania.Common.DataContract
{
	public class SetComputerNameData
	{
		public Guid computerId { get; set; }
		public string computerName { get; set; }
	}
}
