/*
 * Pairs a computer id with an IsEnabled flag.
 */
using System;

namespace Quadania.Common.DataContract
{
	public class SetUltraVncEnabledData
	{
		public Guid ComputerId { get; set; }
		public bool IsEnabled { get; set; }
	}
}
