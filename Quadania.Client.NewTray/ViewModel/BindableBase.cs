using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using PubSub.Extension;
using Quadania.Client.NewTray.Interfaces.ViewModel;
using Quadania.Client.NewTray.Messages;

namespace Quadania.Client.NewTray.ViewModel
{
    /// <summary>
    /// Change notification for the view models. HasConnection and HasComputerId follow the
    /// ConnectionStatus and ComputerIdStatus messages and start true; Unsubscribe() on an instance
    /// stops that.
    /// </summary>
    public class BindableBase : INotifyPropertyChanged, IBindableBase
    {
        private bool _hasComputerId = true;
        private bool _hasConnection = true;

        public BindableBase()
        {
            this.Subscribe<ConnectionStatus>(status => HasConnection = status.IsConnected);
            this.Subscribe<ComputerIdStatus>(status => HasComputerId = status.HasId);
        }

        public event PropertyChangedEventHandler PropertyChanged;

        public bool HasComputerId
        {
            get => _hasComputerId;
            set
            {
                SetProperty(ref _hasComputerId, value);
                OnPropertyChanged(nameof(IsValidForUserInteraction));
            }
        }

        public bool HasConnection
        {
            get => _hasConnection;
            set
            {
                SetProperty(ref _hasConnection, value);
                OnPropertyChanged(nameof(IsValidForUserInteraction));
            }
        }

        public bool IsValidForUserInteraction => HasComputerId && HasConnection;

        /// <summary>
        /// Stores the value and raises PropertyChanged only when it differs from the stored one.
        /// </summary>
        protected bool SetProperty<T>(ref T storage, T value, [CallerMemberName] string propertyName = null)
        {
            if (EqualityComparer<T>.Default.Equals(storage, value))
                return false;

            storage = value;
            OnPropertyChanged(propertyName);
            return true;
        }

        protected void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
