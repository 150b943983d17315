/*
 * Tracks an email notification for a computer, with created, computer-ready and email-sent times.
 * It can carry the full ComputerData in Computer, which stays null until assigned.
 */
using System;

namespace Quadania.Common.DataContract
{
    public class NotificationData
    {
		public int Id
		{
			get;
			set;
		}

		public Guid ComputerId
		{
			get;
			set;
		}

		public string EmailAddress
		{
			get;
			set;
		}

		public DateTime EmailSent
		{
			get;
			set;
		}

		public DateTime Created
		{
			get;
			set;
		}

		public DateTime ComputerReady
		{
			get;
			set;
		}

		public ComputerData Computer { get; set; }
	}
}
