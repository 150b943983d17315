/*
 * Code-behind for a MetroWindow that displays messages. It loads its XAML on construction and
 * leaves the messages view model for the caller to assign through the typed DataContext.
 */
namespace Quadania.Client.NewTray.Views
{
    using System.Windows;

    using MahApps.Metro.Controls;
    using MahApps.Metro.Controls.Dialogs;

    using Quadania.Client.NewTray.Helpers;
    using Quadania.Client.NewTray.Interfaces;
    using Quadania.Client.NewTray.Interfaces.ViewModel;
    using Quadania.Client.NewTray.Interfaces.Views;

    /// <summary>
    ///     Interaktionslogik für Message.xaml
    /// </summary>
    // ReSharper disable once RedundantExtendsListEntry
    public partial class Message : MetroWindow, IMessageWindow
    {
        #region Constructors and Destructors

        public Message()
        {
            InitializeComponent();
        }


        #endregion

        #region Public Properties

        /// <summary>
        /// Declared new, so it hides the inherited property. Reads through a FrameworkElement
        /// reference bypass this typed getter, though both see the same stored value.
        /// </summary>
        public new IMessagesViewModel DataContext
        {
            get
            {
                return base.DataContext as IMessagesViewModel;
            }

            set
            {
                base.DataContext = value;
            }
        }

        #endregion
    }
}
