/*
 * Holds a published message with title, body, publish time and an Urgent flag.
 */
using System;

namespace Quadania.Common.DataContract
{
	public class MessageData
	{
		public System.Guid Id
		{
			get;
			set;
		}

		public string Title
		{
			get;
			set;
		}

		public string Body
		{
			get;
			set;
		}

		public DateTime Published
		{
			get;
			set;
		}

		public bool Urgent
		{
			get;
			set;
		}
	}
}
