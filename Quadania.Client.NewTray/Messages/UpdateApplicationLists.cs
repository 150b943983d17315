/*
 * Carries no data; receivers act on its type alone.
 */
namespace Quadania.Client.NewTray.Messages
{
    public class UpdateApplicationLists
    {
    }
}
