/*
 * Shared base for view models: settable connection and computer-id flags, a read-only
 * IsValidForUserInteraction, and property-change notification.
 */
using System.ComponentModel;

namespace Quadania.Client.NewTray.Interfaces.ViewModel
{
    public interface IBindableBase
    {
        bool HasComputerId { get; set; }
        bool HasConnection { get; set; }
        bool IsValidForUserInteraction { get; }

        event PropertyChangedEventHandler PropertyChanged;
    }
}
