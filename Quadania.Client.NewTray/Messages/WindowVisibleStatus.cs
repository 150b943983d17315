/*
 * Message reporting whether a window is visible; Visible and Hidden each build a new instance, so
 * receivers should compare IsVisible rather than references.
 */
namespace Quadania.Client.NewTray.Messages
{
    public sealed class WindowVisibleStatus
    {
        private WindowVisibleStatus(bool isVisible)
        {
            IsVisible = isVisible;
        }


        public bool IsVisible { get; private set; }


        public static WindowVisibleStatus Visible
        {
            get { return new WindowVisibleStatus(true); }
        }

        public static WindowVisibleStatus Hidden
        {
            get { return new WindowVisibleStatus(false); }
        }
    }
}
