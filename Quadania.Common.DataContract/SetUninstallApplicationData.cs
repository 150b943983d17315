/*
 * Pairs a computer id and an application id for an uninstall request.
 */
using System;

namespace Quadania.Common.DataContract
{
	public class SetUninstallApplicationData
	{
		public Guid computerId { get; set; }
		public Guid applicationId {get; set;}
	}
}
