/*
 * Holds ini file text and an executable path as two strings.
 */
namespace Quadania.Common.DataContract
{
	public class UltraVncSettings
	{
		public string IniFileData { get; set; }
		public string UltraVncExecutablePath { get; set; }
	}
}
