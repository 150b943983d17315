/*
 * Describes a managed computer: identity, organization, hardware and platform ids with their
 * display names, naming, client version, network details and install dates. The DisplayName
 * attributes supply UI labels, and the StringLength limits apply only when DataAnnotations
 * validation runs. Required on the Guid and bool members is met by any value, Guid.Empty included,
 * because RequiredAttribute rejects only null and empty strings.
 */
using System;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;

namespace Quadania.Common.DataContract
{
	public class ComputerData
	{
		public System.Guid Id
		{
			get;
			set;
		}

		public System.Guid Uuid
		{
			get;
			set;
		}

		public string SerialNumber
		{
			get;
			set;
		}

		[Required]
		public System.Guid OrganizationId
		{
			get;
			set;
		}

		/// <summary>
		/// HardwareName is a separate display value beside HardwareId, and nothing in this type
		/// keeps the two in step; the same holds for PlatformId and PlatformName.
		/// </summary>
		[Required]
		[DisplayName("Hardware")]
		public System.Guid HardwareId
		{
			get;
			set;
		}

		public string HardwareName
		{
			get;
			set;
		}

		[Required]
		[DisplayName("Platform")]
		public System.Guid PlatformId
		{
			get;
			set;
		}

		public string PlatformName
		{
			get;
			set;
		}

		[Required]
		[StringLength(64)]
		public string Name
		{
			get;
			set;
		}

		/// <summary>
		/// NewName is kept apart from Name and has the same 64-character limit, but it is optional.
		/// </summary>
		[StringLength(64)]
		[DisplayName("New Name")]
		public string NewName
		{
			get;
			set;
		}

		[StringLength(512)]
		public string Description
		{
			get;
			set;
		}

		[StringLength(64)]
		public string Location
		{
			get;
			set;
		}

		public int ServiceOSType
		{
			get;
			set;
		}

		[StringLength(16)]
		public string ClientVersion
		{
			get;
			set;
		}

		[StringLength(17)]
		[DisplayName("MAC Address")]
		public string MACAddress
		{
			get;
			set;
		}

		public string Settings
		{
			get;
			set;
		}

		[StringLength(64)]
		[DisplayName("Username")]
		public string UserName
		{
			get;
			set;
		}

		[StringLength(512)]
		public string ServiceOSPath
		{
			get;
			set;
		}

		/// <summary>
		/// Installdate and StartInstallDate are non-nullable and read DateTime.MinValue until set,
		/// while WarrantyEndDate below can be null.
		/// </summary>
		public DateTime Installdate
		{
			get;
			set;
		}

		public DateTime? WarrantyEndDate
		{
			get;
			set;
		}

		public DateTime StartInstallDate
		{
			get;
			set;
		}

		public int Status
		{
			get;
			set;
		}

		public int Assignment
		{
			get;
			set;
		}

		[Required]
		public bool Deleted
		{
			get;
			set;
		}

		public string IPAddress
		{
			get;
			set;
		}

		public string SubnetMask { get; set; }
	}
}
