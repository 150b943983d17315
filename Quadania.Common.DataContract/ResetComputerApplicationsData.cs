/*
 * Holds only the id of the computer whose applications are reset.
 */
using System;

namespace Quadania.Common.DataContract
{
	public class ResetComputerApplicationsData
	{
		public Guid computerId { get; set; }
	}
}
