/*
 * Builds a postpone window for one application from its name, its id and an int action code.
 */
using System;
using Quadania.Client.NewTray.Interfaces.Views;

namespace Quadania.Client.NewTray.Interfaces.Factories
{
    public interface IPostponeWindowFactory
    {
        IPostponeInstallationWindow CreatePostponeWindow(string applicationName, Guid applicationId, int action);
    }
}
