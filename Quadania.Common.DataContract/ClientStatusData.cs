/*
 * Carries a client computer's network details, last logged-in user and date, install and
 * pending-reboot flags, message, on-premises flag, last check time and Sid.
 */
using System;
using System.ComponentModel.DataAnnotations;

namespace Quadania.Common.DataContract
{
	public class ClientStatusData
	{
		/// <summary>
		/// Starts LastLoggedInDate at a fixed value parsed with DateTime.Parse under the current
		/// culture instead of DateTime.MinValue, so a status with no reported login still has that
		/// known value. LastCheck gets no such default.
		/// </summary>
		public ClientStatusData()
		{
			LastLoggedInDate = DateTime.Parse("1970-01-01 00:00");
		}

		public System.Guid Id
		{
			get;
			set;
		}

		public System.Guid OrganizationId
		{
			get;
			set;
		}

		public string IPAddress
		{
			get;
			set;
		}

		public string SubnetMask
		{
			get;
			set;
		}

		public string LastLoggedInUser
		{
			get;
			set;
		}

		public DateTime LastLoggedInDate
		{
			get;
			set;
		}

		public bool InstallingApplication
		{
			get;
			set;
		}

		public bool PendingReboot
		{
			get;
			set;
		}

		public string Message
		{
			get;
			set;
		}

		public bool OnPremises
		{
			get;
			set;
		}

		public DateTime LastCheck
		{
			get;
			set;
		}

		public string Sid
		{
			get;
			set;
		}
	}
}
