/*
 * Base for view models that share the app menus. Each instance has its own ItemCommand, but Menu
 * and OptionsMenu return the same static collections, so items added through any view model appear
 * in all of them.
 */
using System.Collections.ObjectModel;
using System.Windows.Input;
using Quadania.Client.NewTray.Interfaces.ViewModel;

namespace Quadania.Client.NewTray.ViewModel
{
    public class ViewModelBase: BindableBase
    {
        #region Fields
        private ICommand _itemCommand;
        #endregion Fields

        public ViewModelBase()
        {
            
        }
        public ICommand ItemCommand
        {
            get => _itemCommand;
            set=> SetProperty(ref _itemCommand, value);
        }
        public ObservableCollection<MenuItem> Menu => AppMenu;

        public ObservableCollection<MenuItem> OptionsMenu => AppOptionsMenu;

        #region Private Fields

        /// <summary>
        /// Created once by the static initializer; being readonly, it is never replaced, only added
        /// to.
        /// </summary>
        private static readonly ObservableCollection<MenuItem> AppMenu = new ObservableCollection<MenuItem>();

        private static readonly ObservableCollection<MenuItem> AppOptionsMenu = new ObservableCollection<MenuItem>();

        #endregion
    }
}
