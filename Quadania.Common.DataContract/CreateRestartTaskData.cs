/*
 * Gives the computer id for a restart task, together with its toSOS flag.
 */
using System;

namespace Quadania.Common.DataContract
{
	public class CreateRestartTaskData
	{
		public Guid computerId { get; set; }

		public bool toSOS { get; set; }
	}
}
