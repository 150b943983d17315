/*
 * Four int-backed values, numbered 0 (None) through 3 (ByAdmin) by declaration order.
 */
namespace Quadania.Client.NewTray.Enums
{
    public enum OperationSystemTask : int
    {
        None,
        ReInstall,
        RestartAndReIntall,
        ByAdmin
    }
}
