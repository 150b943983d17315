/*
 * Navigation contract over a WPF Frame: go to a page, go back, jump to the information,
 * no-connection and no-computer-id pages, and report the type of the current content.
 */
using System;
using System.Windows.Controls;
using Quadania.Client.NewTray.Interfaces.Views;

namespace Quadania.Client.NewTray.Navigation
{
	public interface INavigation
	{
		Frame Frame { get; }
		Type GetContentType();
		void GoBack();
		void GoToInformationPage();
		void GoToNoConnectionPage();
		void GoToNoComputerIdPage();
		bool Navigate(IPage content);
	}
}
