/*
 * Pairs a computer id with a notification email address string, which is not checked.
 */
using System;

namespace Quadania.Common.DataContract
{
	public class SetNotificationAddressData
	{
		public Guid computerId { get; set; }
		public string emailAddress { get; set; }
	}
}
