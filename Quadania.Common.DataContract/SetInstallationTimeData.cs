/*
 * Pairs an application id and a computer id with one installation DateTime.
 */
using System;

namespace Quadania.Common.DataContract
{
	public class SetInstallationTimeData
	{
		public Guid ApplicationId { get; set; }
		public Guid ComputerId { get; set; }
		public DateTime Installtime { get; set; }
	}
}
