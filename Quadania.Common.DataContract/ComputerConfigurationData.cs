/*
 * Carries a computer's name, integer Status and Assignment codes, IP address, subnet mask and MAC
 * address. None of these properties carries a validation attribute.
 */
namespace Quadania.Common.DataContract
{
	public class ComputerConfigurationData
	{
		public string Name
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

		public string IpAddress
		{
			get;
			set;
		}

		public string SubnetMask
		{
			get;
			set;
		}

		public string MacAddress
		{
			get;
			set;
		}
	}
}
