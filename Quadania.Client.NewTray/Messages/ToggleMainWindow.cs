/*
 * Message asking for the main window to be restored to Normal or minimized; each static property
 * returns a new instance carrying the matching WindowState.
 */
using System.Windows;

namespace Quadania.Client.NewTray.Messages
{
    public sealed class ToggleMainWindow
    {
        public WindowState State { get; }

        private ToggleMainWindow(WindowState state)
        {
            State = state;
        }


        public bool IsConnected { get; }


        public static ToggleMainWindow Restore
        {
            get { return new ToggleMainWindow(WindowState.Normal); }
        }

        public static ToggleMainWindow Hide
        {
            get { return new ToggleMainWindow(WindowState.Minimized); }
        }
    }
}
