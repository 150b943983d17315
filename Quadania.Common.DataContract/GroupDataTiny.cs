/*
 * Carries a group's id and its required name of up to 64 characters.
 */
using System.ComponentModel.DataAnnotations;

namespace Quadania.Common.DataContract
{
	public class GroupDataTiny
	{
		public System.Guid Id { get; set; }

		[Required]
		[StringLength(64)]
		public string Name { get; set; }
	}
}
