/*
 * Builds a postpone view model from an application name and id, an int action, and the postpone
 * and install commands.
 */
using System;
using System.Windows.Input;
using Quadania.Client.NewTray.Interfaces.ViewModel;

namespace Quadania.Client.NewTray.Interfaces.ModelBuilder
{
    public interface IPostponeViewModelBuilder
    {
        IPostponeViewModel Build(string applicationName, ICommand postponeCommand, ICommand installCommand, int action, Guid applicationId);
    }
}
