/*
 * View model for the main shell window: it holds the page currently shown, the selected main and
 * options menu items, and the always-on-top flag, each set through the inherited SetProperty
 * helper. Its two factory methods wrap a page in a new MenuItemModel for the menus.
 */
using Quadania.Client.NewTray.Infrastructure;
using Quadania.Client.NewTray.Interfaces.ViewModel;
using Quadania.Client.NewTray.Interfaces.Views;

namespace Quadania.Client.NewTray.ViewModels
{
	public class ShellViewModel : BindableBase, IShellViewModel
	{
		private bool _alwaysOnTop;
		private IPage _content;
		private IMenuItem _selectedItem;
		private IMenuItem _selectedOptionsItem;
		#region Public properties
		public bool AlwaysOntop {
			get { return _alwaysOnTop; }
			set { SetProperty(ref _alwaysOnTop, value); }
		}

		/// <summary>
		/// Fixed text with no backing field, so it cannot change at run time.
		/// </summary>
		public string Title { get { return "QuadaNia.Tray"; } }

		public IPage Content {
			get { return _content; }
			set { SetProperty(ref _content, value); }
		}

		public IMenuItem SelectedItem {
			get { return _selectedItem; }
			set { SetProperty(ref _selectedItem, value); }
		}

		public IMenuItem SelectedOptionsItem {
			get { return _selectedOptionsItem; }
			set { SetProperty(ref _selectedOptionsItem, value); }
		}
		#endregion

		#region Public methods

		/// <summary>
		/// Each call builds a new MenuItemModel, so two calls with the same page return two
		/// distinct objects.
		/// </summary>
		public IMenuItem GetItem(IPage content) {
			return new MenuItemModel(content);
		}

		/// <summary>
		/// Builds its item exactly as GetItem does; only the caller decides which menu it goes to.
		/// </summary>
		public IMenuItem GetOptionsItem(IPage content) {
			return new MenuItemModel(content);
		}

		#endregion
	}
}
