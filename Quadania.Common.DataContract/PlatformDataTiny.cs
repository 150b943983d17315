/*
 * Holds the setup subset of PlatformData: commands, parameters, path and CRC, with the same caps,
 * required marks and labels, and no identity or organization fields.
 */
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;

namespace Quadania.Common.DataContract
{
	public class PlatformDataTiny
	{
		[DisplayName("Command")]
		[StringLength(512)]
		[Required]
		public string SetupCommand { get; set; }

		[DisplayName("PostCommand")]
		[StringLength(512)]
		public string PostCommand { get; set; }

		[DisplayName("Parameters")]
		[StringLength(512)]
		[Required]
		public string SetupParameters { get; set; }

		[StringLength(512)]
		public string Path { get; set; }

		public string CRC { get; set; }
	}
}
