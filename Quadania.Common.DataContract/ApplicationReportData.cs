/*
 * Reports the exit code of an application action on a computer. The subclass
 * ApplicationReportDataUser adds a Sid and a user name to the same fields.
 */
namespace Quadania.Common.DataContract
{
    public class ApplicationReportData
    {
		public System.Guid ComputerId { get; set; }

		public System.Guid ApplicationId { get; set; }

		public int Action { get; set; }

		public int ExitCode { get; set; }
	}

	public class ApplicationReportDataUser : ApplicationReportData
	{
		public string Sid { get; set; }
		public string Username { get; set; }
	}
}
