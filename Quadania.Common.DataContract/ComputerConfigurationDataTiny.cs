/*
 * Carries only the integer Status and Assignment codes that ComputerConfigurationData also holds.
 */
namespace Quadania.Common.DataContract
{
	public class ComputerConfigurationDataTiny
	{
		public int Status { get; set; }

		public int Assignment { get; set; }
	}
}
