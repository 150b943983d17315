/*
 * Pairs a computer id with an int status code, which is not checked.
 */
using System;

namespace Quadania.Common.DataContract
{
	public class SetStatusData
	{
		public Guid computerId { get; set; }
		public int status { get; set; }
	}
}
