/*
 * Byte-sized command codes, numbered 0 (None) through 3 (Close) by declaration order.
 */
namespace Quadania.Client.NewTray.Factories
{
    public enum EPipeCommands : byte
    {
        None,
        Show,
        Hide,
        Close,
    }
}
