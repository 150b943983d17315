/*
 * Fills a view model with the server's reinstall assignment and notification address, and supplies
 * the save action that writes the user's choice back. Build lists every OperationSystemTask value,
 * then GetSettings reads the computer ID and the server state; on failure it publishes
 * ComputerIdStatus.Missing or ConnectionStatus.Offline and leaves the form empty. Save checks the
 * email, writes the address, writes the assignment unless an administrator has set it, and queues
 * a restart when that choice is selected.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Quadania.Client.NewTray.Interfaces.Helpers;
using Quadania.Client.NewTray.Interfaces.ModelBuilder;
using Quadania.Client.NewTray.Interfaces.ViewModel;
using Quadania.Client.NewTray.Messages;
using Quadania.Client.NewTray.Models;
using Quadania.Client.NewTray.Resources;
using Quadania.Client.NewTray.ViewModel;
using Quadania.Client.Repository;
using PubSub.Extension;
using Quadania.Client.NewTray.Enums;

namespace Quadania.Client.NewTray.ModelBuilder
{
    public class SystemControlViewModelBuilder : ISystemControlViewModelBuilder
    {
        private readonly IDialogHelper _dialogHelper;
        private readonly IEmailHelper _emailHelper;
        private readonly ILocalRepository _localRepository;
        private readonly IServerRepository _serverRepository;
        private readonly ISettingsHelper _settingsHelper;

        public SystemControlViewModelBuilder(IServerRepository serverRepository, ILocalRepository localRepository, ISettingsHelper settingsHelper, IEmailHelper emailHelper, IDialogHelper dialogHelper)
        {
            _serverRepository = serverRepository;
            _localRepository = localRepository;
            _settingsHelper = settingsHelper;
            _emailHelper = emailHelper;
            _dialogHelper = dialogHelper;
        }

        public ISystemControlViewModel Build()
        {
            var tasks = new List<SystemTaskListItem>();
            // One item is added for each enum value, in declaration order, so a new
            // OperationSystemTask member needs a case in CreateTaskListItem or Build throws.
            foreach (var operationSystemTask in Enum.GetValues(typeof(OperationSystemTask)).Cast<OperationSystemTask>())
            {
                tasks.Add(CreateTaskListItem(operationSystemTask));
            }

            var model = new SystemControlViewModel
            {
                Tasks = new ObservableCollection<SystemTaskListItem>(tasks)
            };
            var settings = GetSettings();

            model.EmailAddress = settings?.Email;
            // Nothing is selected when settings could not be read or the server code matched no
            // task, because the comparison with null is false.
            model.SelectedItem = model.Tasks.FirstOrDefault(t => t.Value == settings?.Task);
            // Save returns a closure over this model, so the command reads the model's fields as
            // they are when it runs.
            model.SaveCommand = new DelegateCommand(Save(model));

            return model;
        }

        private SystemTaskListItem CreateTaskListItem(OperationSystemTask value)
        {
            string name;
            string helpText;
            var isEnabled = true;

            switch (value)
            {
                case OperationSystemTask.None:
                    name = LocalizedText.NoReinstall;
                    helpText = LocalizedText.NoReinstallDescription;
                    break;
                case OperationSystemTask.ReInstall:
                    name = LocalizedText.MarkForReinstall;
                    helpText = LocalizedText.MarkForReinstallDescription;
                    break;
                case OperationSystemTask.RestartAndReIntall:
                    name = LocalizedText.RestartAndReinstall;
                    helpText = LocalizedText.RestartAndReinstallDescription;
                    break;
                case OperationSystemTask.ByAdmin:
                    name = LocalizedText.MarkedForReinstallationByAdministrator;
                    helpText = LocalizedText.MarkedForReinstallationByAdministratorDescription;
                    // The administrator-set entry is listed with Enabled set to false.
                    isEnabled = false;
                    break;
                default: throw new Exception("Unhandled Enum Value");
            }

            return new SystemTaskListItem {Name = name, Value = value, HelpText = helpText, Enabled = isEnabled};
        }

        private (string Email, OperationSystemTask? Task)? GetSettings()
        {
            Guid computerId;
            int task;
            OperationSystemTask? value;
            try
            {
                computerId = _settingsHelper.ComputerId();
            }
            catch
            {
                this.Publish(ComputerIdStatus.Missing);
                return null;
            }

            // Returns null before any server call when there is no server repository.
            if (_serverRepository == null)
            {
                return null;
            }

            try
            {
                task = _serverRepository.GetComputerAssignment(computerId);
            }
            catch (Exception)
            {
                this.Publish(ConnectionStatus.Offline);
                return null;
            }

            value = null;
            // Server codes 0, 1 and 2 map to None, ReInstall and ByAdmin, and any other code
            // leaves the task null. RestartAndReIntall never comes back from the server, because
            // Save stores it as 1.
            switch (task)
            {
                case 0:
                    value = OperationSystemTask.None;
                    break;
                case 1:
                    value = OperationSystemTask.ReInstall;
                    break;
                case 2:
                    value = OperationSystemTask.ByAdmin;
                    break;
            }

            // This call is outside the try above, so an exception here propagates out of Build
            // instead of publishing Offline.
            var notification = _serverRepository.GetNotification(computerId);
            var email = string.Empty;
            if (notification != null)
            {
                email = notification.EmailAddress;
            }

            return (email, value);
        }

        private Action Save(SystemControlViewModel model)
        {
            return () =>
            {
                var emailAddress = model.EmailAddress;
                // A blank address skips the check and is still written to the server as it is;
                // only a non-blank invalid address stops the save with a dialog.
                if (!string.IsNullOrWhiteSpace(emailAddress))
                {
                    if (!_emailHelper.IsValidEmail(emailAddress))
                    {
                        _dialogHelper.ShowDialog(LocalizedText.InvalidEmail, LocalizedText.InvalidEmailMessage);
                        return;
                    }
                }

                // Both ReInstall and RestartAndReIntall are stored as 1; every other choice, and
                // no choice, is stored as 0.
                byte value = 0;
                if (model.SelectedItem?.Value == OperationSystemTask.ReInstall ||
                    model.SelectedItem?.Value == OperationSystemTask.RestartAndReIntall)
                    value = 1;

                Guid computerId;
                try
                {
                    computerId = _settingsHelper.ComputerId();
                }
                catch
                {
                    this.Publish(ComputerIdStatus.Missing);
                    return;
                }

                // The address is written before the assignment is read, so if that read fails the
                // new address stays saved.
                _serverRepository.SetNotificationAddress(computerId, emailAddress);

                int task;
                try
                {
                    task = _serverRepository.GetComputerAssignment(computerId);
                }
                catch (Exception)
                {
                    this.Publish(ConnectionStatus.Offline);
                    return;
                }

                // Code 2 maps to ByAdmin in GetSettings; in that case the stored assignment is
                // left unchanged.
                if (task != 2) _serverRepository.SetComputerAssignment(computerId, value);

                // The restart task is queued for this choice whether or not the assignment above
                // was written.
                if (model.SelectedItem?.Value == OperationSystemTask.RestartAndReIntall)
                    _serverRepository.CreateRestartTask(computerId, true);

                // The dialog task is not awaited, so the action returns as soon as the dialog has
                // started.
                _dialogHelper.ShowDialog(LocalizedText.SavedChanges, LocalizedText.SavedChangesMessage);
            };
        }
    }
}
