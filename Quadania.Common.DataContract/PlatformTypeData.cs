/*
 * Declares byte-backed platform kinds, text, XML and JSON config kinds, and a plain record of int
 * type codes, command, path, destination strings and a CRC; no setter checks anything.
 */
namespace Quadania.Common.DataContract
{
	/// <summary>
	/// Values run 0 to 3 in declaration order, so Unattended is 0 and is also the default value.
	/// </summary>
	public enum PlatformTypeEnumData : byte
	{
		Unattended,
		Image,
		ImageCapture,
		Autopilot
	}

	public enum ConfigTypeEnumData
	{
		Text,
		Xml,
		JSON
	}

	public class PlatformTypeData
	{
		public int PlatformType { get; set; }
		public int ConfigType { get; set; }
		public string Command { get; set; }
		public string Parameters { get; set; }

		public string Path { get; set; }
		public string CmdLines { get; set; }
		public string CmdLinesDestination { get; set; }
		public string UnattendedDestination { get; set; }
		public string TextmodeSource { get; set; }
		public string TextmodeDestination { get; set; }
		public string CRC { get; set; }
	}
}
