/*
 * Carries just a computer's id, name and organization id. Name is required and limited to 64
 * characters when validated.
 */
using System.ComponentModel.DataAnnotations;

namespace Quadania.Common.DataContract
{
	public class ComputerDataTiny
	{
		public System.Guid Id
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

		public System.Guid OrganizationId
		{
			get;
			set;
		}
	}
}
