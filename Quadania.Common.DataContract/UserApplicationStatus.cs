/*
 * Wraps a single IsInstalled flag.
 */
namespace Quadania.Common.DataContract
{
	public class UserApplicationStatus
	{
		public bool IsInstalled { get; set; }
	}
}
