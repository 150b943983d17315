namespace Quadania.Client.NewTray.Interfaces.Views
{
    /// <summary>
    /// Marks the pages the navigation frame and the main menu can show.
    /// </summary>
    public interface IPage
    {
    }
}
