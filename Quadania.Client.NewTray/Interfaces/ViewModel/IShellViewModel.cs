/*
 * Contract for the main shell: the current page, the selected menu and options items, and
 * factories that wrap a page as a menu item.
 */
using Quadania.Client.NewTray.Interfaces.Views;

namespace Quadania.Client.NewTray.Interfaces.ViewModel
{
	public interface IShellViewModel
	{
		bool AlwaysOntop { get; set; }
		string Title { get; }
		IPage Content { get; set; }
		IMenuItem SelectedItem { get; set; }
		IMenuItem SelectedOptionsItem { get; set; }
		IMenuItem GetItem(IPage content);
		IMenuItem GetOptionsItem(IPage content);
	}
}
