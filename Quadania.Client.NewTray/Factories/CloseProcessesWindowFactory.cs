using System;
using System.Linq;
using Ninject;
using Quadania.Client.NewTray.Interfaces.Factories;
using Quadania.Client.NewTray.Interfaces.Views;
using Quadania.Client.NewTray.ViewModel;

namespace Quadania.Client.NewTray.Factories
{
    /// <summary>
    /// Reuses one window until it is closed, so each call replaces the data shown by the previous
    /// one.
    /// </summary>
    public class CloseProcessesWindowFactory : ICloseProcessesWindowFactory
    {
        private ICloseProcessesWindow _window;
        private readonly IKernel _kernel;
        private DateTime _userClosedDialogAt = DateTime.MinValue;

        public CloseProcessesWindowFactory(IKernel kernel)
        {
            _kernel = kernel;
        }


        public ICloseProcessesWindow CreateCloseProcessesWindow(string processesToClose,
            string processesBlockingApplicationName, Action okDelegate)
        {
            // A closed window cannot be shown again, so after one is closed the next call makes a new one.
            if (_window == null) { _window = _kernel.Get<ICloseProcessesWindow>(); _window.Closed += (s, e) => _window = null; }
            var viewModel = new CloseProcessesViewModel
            {
                ProcessesToCloseList = processesToClose.Split(';').ToList(),
                ProcessesBlockingApplicationName = processesBlockingApplicationName,
                OkCommand = new DelegateCommand(okDelegate)
            };

            _window.DataContext = viewModel;
            // Shown and activated here so the prompt comes to the front.
            _window.Show();
            _window.Activate();

            return _window;
        }
    }
}
