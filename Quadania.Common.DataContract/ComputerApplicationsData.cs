/*
 * Pairs one computer id with a list of application ids for that computer.
 */
using System;
using System.Collections.Generic;

namespace Quadania.Common.DataContract
{
	public class ComputerApplicationsData
	{
		public List<Guid> applicationIds { get; set; }

		public Guid computerId { get; set; }
	}
}
