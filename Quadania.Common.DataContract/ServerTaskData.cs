/*
 * Defines task function codes, schedule schema codes and the server-side task record that uses
 * them. Both enums add alias members that reuse the numbers of existing members. ServerTaskData
 * stores the function as a plain int and the schema as a SchemaType, seeds its run times in the
 * constructor, and derives IsRecurring from the schema.
 */
using System;
using System.Collections.Generic;

namespace Quadania.Common.DataContract
{
	/// <summary>
	/// An alias shares its value with an earlier member, so Enum.ToString may return either name
	/// for that value; compare members by value, not by name.
	/// </summary>
	public enum FunctionType
	{
		// up to 100
		ClientCommand = 0,
		WOL = 1,
		Shutdown = 2,
		DoNotShutdown = 3,
		Restart = 4,
		RestartToServiceOS = 5,
		DoNotInstallApplications = 6,
		MarkForReinstall = 7,
		Inventory = 8,
		CancelInstallation = 9,
        EnergyShutdown = 10,
        // over 100 is computer tasks
        RenameComputer = 101,
		ClientWOL = 102,
		StartUltraVnc = 103,
		// The names the client manager uses for the same functions.
		Command = ClientCommand,
		DoNotRestart = DoNotShutdown,
		DoNotInstall = DoNotInstallApplications,
		RestartToSOS = RestartToServiceOS,
		CancelTask = CancelInstallation,
		VncStart = StartUltraVnc,
		WakeUp = ClientWOL,
		// Known to the client manager only; it does nothing for them.
		Individual = 11,
		LockMachine = 104
	}

	/// <summary>
	/// Numbering starts at 1, so default(SchemaType) is 0, which has no name; a schema that is
	/// never set holds 0 and does not count as recurring.
	/// </summary>
	public enum SchemaType
	{
		SpecifiedDateAndTime = 1,
		RandomizeWithinSpecifiedInterval = 2,
		SpecifiedTimeEveryDay = 3,
		RandomizeWithinSpecifiedTimeIntervalEveryDay = 4,
		ApplyBetweenSpecifiedInterval = 5,
		ApplyBetweenSpecifiedIntervalEveryDay = 6,
		EveryWorkDay = 7,
		EveryDay = 8,
		SpecificDaysEveryMonth = 9,
		Once = 10,
		SpecificDaysEveryWeek = 11,		
		Now = 12,
		// The names the client manager's scheduling (TaskUtils) uses for the same schemas.
		OneTimeOnly = SpecifiedDateAndTime,
		VariableDays = RandomizeWithinSpecifiedInterval,
		Intervals = RandomizeWithinSpecifiedTimeIntervalEveryDay,
		Policy = ApplyBetweenSpecifiedInterval,
		UpdateWindow = ApplyBetweenSpecifiedIntervalEveryDay,
		Days = EveryWorkDay,
		Months = SpecificDaysEveryMonth,
		Weeks = SpecificDaysEveryWeek,
		AsSoonAsPossible = Now,
	}

	public class ServerTaskData
	{
		/// <summary>
		/// This is a public field, not a property, and the constructor leaves it null.
		/// </summary>
		public List<ServerTaskComputerData> Computers;

		/// <summary>
		/// Seeds LastRun with a far-past value and NextRun with a far-future value, both with
		/// DateTimeKind Unspecified, and clears HasRun.
		/// </summary>
		public ServerTaskData()
		{            
			// Parsed with the invariant culture, so the years are Gregorian whatever the calendar
			// of the current culture.
			LastRun = DateTime.Parse("1970-01-01 00:00", System.Globalization.CultureInfo.InvariantCulture);
			NextRun = DateTime.Parse("2051-01-01 00:00", System.Globalization.CultureInfo.InvariantCulture);
			HasRun = false;
		}
		public Guid Id { get; set; }
		public string Name { get; set; }
		
        public Guid OrganizationId { get; set; }
        public DateTime SchemaStartDate { get; set; }
		public DateTime SchemaEndDate { get; set; }
		public int SequenceNumber { get; set; }
		public int StartTimeMaxOffset { get; set; }
		public int DaysOfMonth { get; set; }
		public int DaysOfWeek { get; set; }
        public bool Instant { get; set; }

        public SchemaType SchemaTypeValue { get; set; }

		/// <summary>
		/// For example, EveryDay (8) gives true and Once (10) gives false; Days, Months and Weeks
		/// also give true because they share the values of recurring members.
		/// </summary>
		public bool IsRecurring
		{
			get
			{ 
				return SchemaTypeValue == SchemaType.EveryDay || 
					SchemaTypeValue == SchemaType.EveryWorkDay ||
					SchemaTypeValue == SchemaType.SpecificDaysEveryMonth ||
					SchemaTypeValue == SchemaType.SpecificDaysEveryWeek;
			}
		}

		/// <summary>
		/// This is an int, not the FunctionType enum, so an enum value must be cast to int before
		/// it is stored here.
		/// </summary>
		public int FunctionType { get; set; } 
		public bool HasRun { get; set; }
		public DateTime LastRun { get; set; }
		public DateTime NextRun { get; set; }
        public string ComputersMD5 { get; set; }
    }
}
