/*
 * Wraps a Metro-styled WPF window so callers can drive it through IRestartWindow and its IWindow
 * members instead of the concrete class. Every IWindow event, property and method is implemented
 * explicitly and forwards straight to the matching inherited window member. The window keeps no
 * state of its own beyond the view model held in DataContext.
 */
using System;
using System.ComponentModel;
using System.Windows;

using MahApps.Metro.Controls;

using Quadania.Client.NewTray.Interfaces.ViewModel;
using Quadania.Client.NewTray.Interfaces.Views;

namespace Quadania.Client.NewTray.Views
{
    /// <summary>
    /// Interaction logic for Restart.xaml
    /// </summary>
    public partial class Restart : MetroWindow, IRestartWindow
    {
        public Restart()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Typed view of the inherited data context; the as cast yields null when the context is
        /// unset or holds an object that is not an IRestartViewModel.
        /// </summary>
        public IRestartViewModel DataContext
        {
            get => base.DataContext as IRestartViewModel;
            set => base.DataContext = value;
        }

        #region Window Events

        /// <summary>
        /// Accessors attach and detach the caller's delegate on the window's own event, so a
        /// handler added through IWindow is the same subscription as one added directly and can be
        /// removed either way.
        /// </summary>
        event EventHandler IWindow.Closed
        {
            add => Closed += value;
            remove => Closed -= value;
        }

        event CancelEventHandler IWindow.Closing
        {
            add => Closing += value;
            remove => Closing -= value;
        }

        event RoutedEventHandler IWindow.Loaded
        {
            add => Loaded += value;
            remove => Loaded -= value;
        }

        event EventHandler IWindow.StateChanged
        {
            add => StateChanged += value;
            remove => StateChanged -= value;
        }

        event DependencyPropertyChangedEventHandler IWindow.IsVisibleChanged
        {
            add => IsVisibleChanged += value;
            remove => IsVisibleChanged -= value;
        }

        #endregion Window Events


        #region Window Methods

        /// <summary>
        /// Position and appearance members read and write the underlying window properties
        /// directly, with no validation or caching.
        /// </summary>
        double IWindow.Left
        {
            get => Left;
            set => Left = value;
        }

        bool IWindow.ShowInTaskbar
        {
            get => ShowInTaskbar;
            set => ShowInTaskbar = value;
        }

        double IWindow.Top
        {
            get => Top;
            set => Top = value;
        }

        bool IWindow.Topmost
        {
            get => Topmost;
            set => Topmost = value;
        }

        WindowStartupLocation IWindow.WindowStartupLocation
        {
            get => WindowStartupLocation;
            set => WindowStartupLocation = value;
        }

        WindowState IWindow.WindowState
        {
            get => WindowState;
            set => WindowState = value;
        }

        WindowStyle IWindow.WindowStyle
        {
            get => WindowStyle;
            set => WindowStyle = value;
        }

        Visibility IWindow.Visibility
        {
            get => Visibility;
            set => Visibility = value;
        }

        bool IWindow.Activate()
        {
            return Activate();
        }

        void IWindow.Close()
        {
            Close();
        }

        void IWindow.Hide()
        {
            Hide();
        }

        void IWindow.Show()
        {
            Show();
        }

        #endregion Window Methods
    }
}
