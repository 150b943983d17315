/*
 * Message carrying the page to navigate to; the page is set once, at construction.
 */
using Quadania.Client.NewTray.Interfaces.Views;

namespace Quadania.Client.NewTray.Messages
{
    public class NavigateToPage
    {
        public NavigateToPage(IPage page)
        {
            Page = page;
        }


        public IPage Page { get; private set; }
    }
}
