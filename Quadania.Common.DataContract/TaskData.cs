/*
 * Declares the log-on error reasons and the client-facing task record. TaskData has the same
 * schedule fields and IsRecurring rule as ServerTaskData, and adds function and client-command
 * text and a TTL. Its constructor sets every string except Name and FunctionName to empty text and
 * seeds the dates.
 */
using System;

namespace Quadania.Common.DataContract
{
    public enum LogOnErrorReasonData
    {
        NoError,
        InvalidPassword,
        InvalidUserName
    }

    public class TaskData
    {
        /// <summary>
        /// Builds the dates with new DateTime, so all four have DateTimeKind Unspecified;
        /// SchemaStartDate equals LastRun, SchemaEndDate equals NextRun, and TTL starts at 10.
        /// </summary>
        public TaskData()
		{
			Description = "";
            FunctionDescription = "";
            ClientCommand = "";
            ClientParameter = "";
			HasRun = false;
            Instant = false;
            TTL = 10;

            SchemaStartDate = new DateTime(1970, 1, 1, 0, 0, 0);
            SchemaEndDate = new DateTime(2051, 1, 1, 0, 0, 0);
            NextRun = new DateTime(2051, 1, 1, 0, 0, 0);
            LastRun = new DateTime(1970, 1, 1, 0, 0, 0);
		}
        public Guid Id { get; set; }
        public string Name { get; set; }
		public string Description { get; set; }
		public int SequenceNumber { get; set; }

        public bool Instant { get; set; }
        public int TTL { get; set; }

		public int FunctionType { get; set; }
		public string FunctionName { get; set; }
		public string FunctionDescription { get; set; }
		public string ClientCommand { get; set; }
        public string ClientParameter { get; set; }
        public DateTime SchemaStartDate { get; set; }
		public DateTime SchemaEndDate { get; set; }

        /// <summary>
        /// Stays 0 unless set, and 0 is no named schema, so IsRecurring is false.
        /// </summary>
        public SchemaType SchemaTypeValue { get; set; }

		public DateTime NextRun { get; set; }
		public DateTime LastRun { get; set; }
		public bool HasRun { get; set; }
		public int StartTimeMaxOffset { get; set; }
		public int DaysOfMonth { get; set; }
		public int DaysOfWeek { get; set; }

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
    }
}
