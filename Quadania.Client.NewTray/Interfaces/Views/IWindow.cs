/*
 * Mirrors the WPF Window members that callers use (lifecycle events, position and size, state,
 * style and visibility, plus show, hide, activate and close), so a Window subclass meets it with
 * its inherited members.
 */
using System;
using System.ComponentModel;
using System.Windows;

namespace Quadania.Client.NewTray.Interfaces.Views
{
	public interface IWindow
	{
		event EventHandler Closed;
		event CancelEventHandler Closing;
		event RoutedEventHandler Loaded;
		event EventHandler StateChanged;
		event DependencyPropertyChangedEventHandler IsVisibleChanged;

		double Height { get; set; }
		double Left { get; set; }
		bool ShowInTaskbar { get; set; }
		string Title { get; }
		double Top { get; set; }
		bool Topmost { get; set; }
		double Width { get; set; }
		WindowStartupLocation WindowStartupLocation { get; set; }
		WindowState WindowState { get; set; }
		WindowStyle WindowStyle { get; set; }
		Visibility Visibility { get; set; }

		bool Activate();
		void Close();
		void Hide();
		/// <summary>
		/// Listed so that the InitializeComponent method of a XAML code-behind partial class
		/// satisfies it.
		/// </summary>
		void InitializeComponent();
		void Show();
	}
}
