/*
 * Pairs an int key with a string value, and nothing limits either.
 */
namespace Quadania.Common.DataContract
{
	public class IntStringData
	{
		public int Key { get; set; }
		public string Value { get; set; }
	}
}
