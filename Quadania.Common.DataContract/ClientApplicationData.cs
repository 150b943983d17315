/*
 * Describes an application as a client lists it, with Status and Assignment bytes coded by the
 * nested ApplicationStatus and AssignmentState constants. Equality and hashing use only Name,
 * Status, Version and Assignment. Two entries with different ApplicationId, Priority, Licenses or
 * flags therefore still count as equal, and collapse into one in a HashSet.
 */
using System;

namespace Quadania.Common.DataContract
{
    public class ClientApplicationData
	{
		public ClientApplicationData()
		{
			Selected = false;
		}
		public System.Guid ApplicationId { get; set; }

		public string Name { get; set; }

		public string Version { get; set; }

		public string Description { get; set; }

		public int Priority { get; set; }

		public int Licenses { get; set; }

		public int Installed { get; set; }

		public byte Status { get; set; }

		public byte Assignment { get; set; }

		public bool Chosen { get; set; }

		public bool Inherited { get; set; }

		public bool DoNotInstall { get; set; }

		public bool Selected { get; set; }

		public bool ClientSelectable { get; set; }

		public DateTime? ActionTimeUTC { get; set; }

		public bool PostponeTimePassed { get; set; }

		/// <summary>
		/// Values of Status: not installed 0, installed 1, repairing 2.
		/// </summary>
		public static class ApplicationStatus
		{
			public const byte NotInstalled = 0;
			public const byte Installed = 1;
			public const byte Repairing = 2;
		}

		/// <summary>
		/// Values of Assignment: not assigned 0, assigned 1.
		/// </summary>
		public static class AssignmentState
		{
			public const byte NotAssigned = 0;
			public const byte Assigned = 1;
		}

		/// <summary>
		/// Returns false for null or for an object of another type. Otherwise it compares the four
		/// key fields, matching Name and Version with ordinal, case-sensitive string equality, so
		/// "Editor" and "editor" differ.
		/// </summary>
		public override bool Equals(object obj)
		{
			if (obj == null)
			{
				return false;
			}

			ClientApplicationData item = obj as ClientApplicationData;

			if (item == null)
			{
				return false;
			}

			bool eq = false;

			if (Name == item.Name &&
				Status == item.Status &&
				Version == item.Version &&
				Assignment == item.Assignment)
				eq = true;

			return eq;
		}

		/// <summary>
		/// Hashes the four Equals fields joined by dashes. For example, Name "Editor", Status 1,
		/// Version "2.0" and Assignment 0 give "Editor-1-2.0-0", so equal objects always hash
		/// alike. A null Name formats as empty and hashes like "", which Equals still tells apart.
		/// </summary>
		public override int GetHashCode()
		{
			return string.Format("{0}-{1}-{2}-{3}", Name, Status, Version, Assignment).GetHashCode();
		}
	}
}
