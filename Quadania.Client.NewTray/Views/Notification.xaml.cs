/*
 * Code-behind for a WPF Page bound to the notification view model, which it takes from the
 * application model at construction. The typed DataContext wraps the base property with an
 * as-cast.
 */
namespace Quadania.Client.NewTray.Views
{
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Threading;

    using Quadania.Client.NewTray.Interfaces.Models;
    using Quadania.Client.NewTray.Interfaces.ViewModel;
    using Quadania.Client.NewTray.Interfaces.Views;

    /// <summary>
    ///     Interaktionslogik für Notification.xaml
    /// </summary>
    public partial class Notification : Page, INotification
    {
        #region Constructors and Destructors

        public Notification(IApplicationModel applicationModel)
        {
            // This is set before InitializeComponent so the context exists when the XAML elements
            // and their bindings are created. A null applicationModel throws a
            // NullReferenceException here.
            this.DataContext = applicationModel.NotificationViewModel;

            this.InitializeComponent();
        }

        #endregion

        #region Public Properties

        public new INotificationViewModel DataContext
        {
            get
            {
                return base.DataContext as INotificationViewModel;
            }

            set
            {
                base.DataContext = value;
            }
        }

        #endregion
    }
}
