/*
 * Carries one request decision: the request, the application, whether it was approved, and the
 * user name.
 */
using System;

namespace Quadania.Common.DataContract
{
	public class ProcessRequestData
	{
		public Guid requestId { get; set; }
		public Guid applicationId { get; set; }
		public bool approved { get; set; }
		public string userName { get; set; }		
	}
}
