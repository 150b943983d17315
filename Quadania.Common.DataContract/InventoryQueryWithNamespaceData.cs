/*
 * Extends InventoryQueryData with a Namespace string for the query.
 */
namespace Quadania.Common.DataContract
{
	public class InventoryQueryWithNamespaceData : InventoryQueryData
	{
		public string Namespace { get; set; }
	}
}
