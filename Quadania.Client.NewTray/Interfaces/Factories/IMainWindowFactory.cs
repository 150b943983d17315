/*
 * Contract that builds the main window and returns nothing to the caller.
 */
namespace Quadania.Client.NewTray.Interfaces.Factories
{
    public interface IMainWindowFactory
    {
        void CreateWindow();
    }
}
