/*
 * Holds the same int type codes and the command-line and textmode strings as PlatformTypeData, but
 * without the command, parameters, path or CRC.
 */
namespace Quadania.Common.DataContract
{
	public class PlatformTypeDataTiny
	{
		public int PlatformType { get; set; }
		public int ConfigType { get; set; }
		public string CmdLines { get; set; }
		public string CmdLinesDestination { get; set; }
		public string UnattendedDestination { get; set; }
		public string TextmodeSource { get; set; }
		public string TextmodeDestination { get; set; }
	}
}
