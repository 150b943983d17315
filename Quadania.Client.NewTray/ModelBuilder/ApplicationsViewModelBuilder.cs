/*
 * Builds the applications panel view model and keeps its lists of assigned, optional, requestable
 * and requested applications filled from the server repository on background tasks. The three
 * application lists are rebuilt from server data in name order, and the items of the previous list
 * held in a field are unsubscribed first. Per-item commands mark the item at once, call the
 * repository on a background task, and on failure publish ConnectionStatus.Offline and clear the
 * mark. The computer id is read lazily from settings and cached. While it cannot be read, the
 * lists come back empty and the commands do nothing.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Security.Principal;
using System.Threading.Tasks;
using PubSub.Extension;
using Quadania.Client.NewTray.Interfaces.Helpers;
using Quadania.Client.NewTray.Interfaces.ModelBuilder;
using Quadania.Client.NewTray.Interfaces.ViewModel;
using Quadania.Client.NewTray.Messages;
using Quadania.Client.NewTray.ViewModel;
using Quadania.Client.Repository;
using Quadania.Common.DataContract;

namespace Quadania.Client.NewTray.ModelBuilder
{
    public class ApplicationsViewModelBuilder : IApplicationsViewModelBuilder
    {
        private readonly IServerRepository _serverRepository;
        private readonly ISettingsHelper _settingsHelper;
        /// <summary>
        /// Guid.Empty means "not read yet or unreadable", so the ComputerId getter asks settings
        /// again on every access until a real id is stored.
        /// </summary>
        private Guid _computerId;
        /// <summary>
        /// These fields hold the collections built last time, so a refresh can unsubscribe their
        /// items before replacing them. The requested list is not kept here.
        /// </summary>
        private ObservableCollection<IApplicationViewModel> _currentAppViewModels;
        private ObservableCollection<IApplicationViewModel> _currentOptionalAppViewModels;
        private ObservableCollection<IApplicationViewModel> _currentRequestableAppViewModels;

        public ApplicationsViewModelBuilder(IServerRepository serverRepository, ISettingsHelper settingsHelper)
        {
            _serverRepository = serverRepository;
            _settingsHelper = settingsHelper;
        }

        /// <summary>
        /// Returns the cached id when set. Otherwise it asks settings. On any exception it stores
        /// Guid.Empty and publishes ComputerIdStatus.Missing. Because Empty is never cached as a
        /// result, each later access retries and may publish Missing again.
        /// </summary>
        private Guid ComputerId
        { 
            get
            {
                if (_computerId != Guid.Empty)
                    return _computerId;

                try
                {
                    _computerId = _settingsHelper.ComputerId();
                }
                catch
                {
                    _computerId = Guid.Empty;
                    this.Publish(ComputerIdStatus.Missing);
                }

                return _computerId;
            }
        }

        /// <summary>
        /// Read from settings on every access rather than cached, so each call sees the current
        /// setting.
        /// </summary>
        public bool ShowRequestApplications { get { return _settingsHelper.ShowRequestApplication(); } }
        
        /// <summary>
        /// Going through ComputerId, this check also triggers the lazy load and its Missing
        /// message.
        /// </summary>
        private bool HasValidComputerId => ComputerId != Guid.Empty;
        private string UserName => Environment.UserName;

        /// <summary>
        /// Returns before any list is loaded. FetchApplicationLists only starts tasks, and their
        /// continuations fill the lists and clear the loading flags after Build has returned.
        /// </summary>
        public IApplicationsViewModel Build()
        {
            var viewModel = new ApplicationsViewModel();

            viewModel.ShowRequestApplications = ShowRequestApplications;

            FetchApplicationLists(viewModel);

            SetupCommands(viewModel);

            return viewModel;
        }

        /// <summary>
        /// Null on the first refresh, before the field has ever been assigned.
        /// </summary>
        private void UnsubcribeModel(ObservableCollection<IApplicationViewModel> viewModels)
        {
            if (viewModels == null) return;

            foreach (var a in viewModels)
            {
                a.Unsubscribe();
            }
        }

        /// <summary>
        /// The old items are unsubscribed before the new collection is built. The caller must store
        /// the returned collection back in its field so that the next refresh can unsubscribe it.
        /// </summary>
        private ObservableCollection<IApplicationViewModel> UnsubscribeAndRefresh(ObservableCollection<IApplicationViewModel> viewModels, List<ClientApplicationData> clientApplicationDatas)
        {
            UnsubcribeModel(viewModels);
            return OrderedAppicationList(clientApplicationDatas);
        }

        /// <summary>
        /// Without a computer id this yields an empty collection. If the repository call throws, it
        /// publishes Offline and returns null without touching _currentAppViewModels, so the
        /// continuation in FetchApplicationLists sets Applications to null. Entries flagged
        /// DoNotInstall are dropped from the server list.
        /// </summary>
        public Task<ObservableCollection<IApplicationViewModel>> GetApplicationsList()
        {
            return Task.Run(() =>
            {
                var clientApplicationDatas = new List<ClientApplicationData>();

                if (!HasValidComputerId)
                {
                    _currentAppViewModels = UnsubscribeAndRefresh(_currentAppViewModels, clientApplicationDatas);
                    return _currentAppViewModels;
                }

                try
                {
                    // This list is queried by the Windows account's SID string, while requests use
                    // Environment.UserName.
                    var user = WindowsIdentity.GetCurrent().User.Value;
                    clientApplicationDatas = _serverRepository.ListComputerApplications(ComputerId, user);
                }
                catch
                {
                    clientApplicationDatas = new List<ClientApplicationData>();
                    this.Publish(ConnectionStatus.Offline);
                    return null;
                }

                // If the repository returns null, the ?. yields null and OrderedAppicationList
                // turns it into an empty collection.
                _currentAppViewModels = UnsubscribeAndRefresh(_currentAppViewModels, clientApplicationDatas?.Where(clientApp => !clientApp.DoNotInstall).ToList());

                return _currentAppViewModels;
            });

        }

        /// <summary>
        /// Unlike GetApplicationsList, a repository failure publishes Offline but still goes on
        /// with the empty starting list, so the optional list is cleared rather than set to null.
        /// </summary>
        public Task<ObservableCollection<IApplicationViewModel>> GetOptionalApplicationsList()
        {
            return Task.Run(() =>
            {
                var clientApplicationDatas = new List<ClientApplicationData>();

                if (!HasValidComputerId)
                {
                    _currentOptionalAppViewModels = UnsubscribeAndRefresh(_currentOptionalAppViewModels, clientApplicationDatas);
                    return _currentOptionalAppViewModels;
                }

                try
                {
                    clientApplicationDatas = _serverRepository.ListClientSelectableApplications(ComputerId);
                }
                catch (Exception)
                {
                    this.Publish(ConnectionStatus.Offline);
                }

                _currentOptionalAppViewModels = UnsubscribeAndRefresh(_currentOptionalAppViewModels, clientApplicationDatas);
                return _currentOptionalAppViewModels;
            });
        }

        /// <summary>
        /// The list is also left empty when request applications are switched off in settings, even
        /// with a valid computer id.
        /// </summary>
        public Task<ObservableCollection<IApplicationViewModel>> GetRequestableApplications()
        {
            return Task.Run(() =>
            {

                var clientApplicationDatas = new List<ClientApplicationData>();
                if (!HasValidComputerId || !ShowRequestApplications)
                {
                    _currentRequestableAppViewModels = UnsubscribeAndRefresh(_currentRequestableAppViewModels, clientApplicationDatas);
                    return _currentRequestableAppViewModels;
                }

                try
                {
                    clientApplicationDatas = _serverRepository.ListClientRequestableApplications(ComputerId);
                }
                catch (Exception)
                {
                    this.Publish(ConnectionStatus.Offline);
                }

                _currentRequestableAppViewModels = UnsubscribeAndRefresh(_currentRequestableAppViewModels, clientApplicationDatas);
                return _currentRequestableAppViewModels;
            });
        }

        /// <summary>
        /// Builds a fresh collection on each call and keeps no field, so these items are never
        /// unsubscribed here. On a repository failure, requests stays the empty starting list.
        /// </summary>
        public Task<ObservableCollection<IRequestedApplicationViewModel>> GetRequestedApplications()
        {
            return Task.Run(() =>
            {
                var requests = new List<RequestData>();
                if (!HasValidComputerId || !ShowRequestApplications)
                {
                    return new ObservableCollection<IRequestedApplicationViewModel>();
                }
                try
                {
                    requests = _serverRepository.ListClientRequests(ComputerId, UserName);
                }
                catch (Exception)
                {
                    this.Publish(ConnectionStatus.Offline);
                }
                // A null result from the repository gives an empty list. Approve and deny commands
                // are attached only when the request's view model reports IsManager, and are left
                // unset otherwise.
                var requestedApplicationViewModels = requests?.Select(r =>
                {
                    var model = new RequestedApplicationViewModel(r);
                    if (model.IsManager)
                    {
                        model.ApproveRequestCommand = new DelegateCommand(ApproveRequestCommand(model));
                        model.DenyRequestCommand = new DelegateCommand(DenyRequestCommand(model));
                    }
                    return model;
                }).ToList() ?? new List<RequestedApplicationViewModel>();

                return new ObservableCollection<IRequestedApplicationViewModel>(requestedApplicationViewModels);
            });
        }

        /// <summary>
        /// The two flyouts exclude each other. With both closed, toggling optional gives
        /// optional=true, request=false. Toggling request next gives request=true, optional=false.
        /// </summary>
        private static void SetupCommands(ApplicationsViewModel model)
        {
            model.ToggleOptionalApplicationFlyoutCommand = new DelegateCommand(() =>
            {
                model.ShowOptionalDialog = !model.ShowOptionalDialog;
                model.ShowRequestDialog = false;
            });
            model.ToggleRequestApplicationFlyoutCommand = new DelegateCommand(() =>
            {
                model.ShowRequestDialog = !model.ShowRequestDialog;
                model.ShowOptionalDialog = false;
            });
        }

        /// <summary>
        /// The returned action starts the server call and returns without waiting. On success,
        /// UpdateRequestApplicationLists is published so subscribers can reload the request lists.
        /// </summary>
        private Action ApproveRequestCommand(RequestedApplicationViewModel model)
        {
            return () =>
            {
                // Like install and uninstall, a failed ProcessRequest publishes the Offline status.
                Task.Run(() =>
                {
                    try
                    {
                        _serverRepository.ProcessRequest(model.RequestId, model.ApplicationId, true, UserName);
                        this.Publish(new UpdateRequestApplicationLists());
                    }
                    catch (Exception)
                    {
                        this.Publish(ConnectionStatus.Offline);
                    }
                });
            };
        }

        /// <summary>
        /// Install stays enabled until the item is marked. Install clears the mark again if the
        /// server call fails.
        /// </summary>
        private Func<bool> CanInstall(ApplicationViewModel model)
        {
            return () =>
            {
                return !model.IsMarkedForInstall;
            };
        }

        /// <summary>
        /// The predicate tests the ClientApplicationData captured when the item was built, so
        /// status changes show only after a list refresh. Reinstall is allowed when the app is
        /// client selectable or settings handle assigned applications, and either Installed with
        /// NotAssigned or Repairing with Assigned. For example, a selectable Installed/NotAssigned
        /// app is enabled until IsMarkedForReinstall is set.
        /// </summary>
        private Func<bool> CanReinstall(ClientApplicationData clientAppData, ApplicationViewModel model)
        {
            return () =>
            {
                if ((clientAppData.ClientSelectable || _settingsHelper.HandlingAssignedApplications())
                    && ((clientAppData.Status == ClientApplicationData.ApplicationStatus.Installed
                    && clientAppData.Assignment == ClientApplicationData.AssignmentState.NotAssigned)
                    || (clientAppData.Status == ClientApplicationData.ApplicationStatus.Repairing
                    && clientAppData.Assignment == ClientApplicationData.AssignmentState.Assigned)))
                    return !model.IsMarkedForReinstall;
                return false;
            };
        }

        private Func<bool> CanRequest(ApplicationViewModel model)
        {
            return () =>
            {
                return !model.IsRequested;
            };
        }

        /// <summary>
        /// Beyond the selectable-or-handling test, the app must itself be ClientSelectable and not
        /// Inherited. Its status must be Installed with NotAssigned or NotInstalled with Assigned,
        /// and the item not already marked for uninstall.
        /// </summary>
        private Func<bool> CanUninstall(ClientApplicationData clientAppData, ApplicationViewModel model)
        {
            return () =>
            {
                if ((clientAppData.ClientSelectable || _settingsHelper.HandlingAssignedApplications())
                    && clientAppData.ClientSelectable && !clientAppData.Inherited
                    && ((clientAppData.Status == ClientApplicationData.ApplicationStatus.Installed
                    && clientAppData.Assignment == ClientApplicationData.AssignmentState.NotAssigned)
                    || (clientAppData.Status == ClientApplicationData.ApplicationStatus.NotInstalled
                    && clientAppData.Assignment == ClientApplicationData.AssignmentState.Assigned)))
                    return !model.IsMarkedForUninstall;
                return false;
            };
        }

        /// <summary>
        /// Optional is true only for selectable, non-inherited apps. Each command pairs its action
        /// with a CanExecute predicate that reads flags the action sets on this same model.
        /// </summary>
        private IApplicationViewModel CreateApplicationModel(ClientApplicationData clientApplication)
        {
            var model = new ApplicationViewModel
            {
                Description = clientApplication.Description,
                Name = clientApplication.Name,
                Version = clientApplication.Version,
                Optional = clientApplication.ClientSelectable && !clientApplication.Inherited,
                ApplicationId = clientApplication.ApplicationId,
                Status = clientApplication.Status,
                Assignment = clientApplication.Assignment,
                ActionTimeUTC = clientApplication.ActionTimeUTC,
                PostponeTimePassed = clientApplication.PostponeTimePassed
            };
            model.ReinstallCommand = new DelegateCommand(Reinstall(model), CanReinstall(clientApplication, model));
            model.UninstallCommand = new DelegateCommand(Uninstall(model), CanUninstall(clientApplication, model));
            model.InstallCommand = new DelegateCommand(Install(model), CanInstall(model));
            model.RequestCommand = new DelegateCommand(RequestCommand(model), CanRequest(model));
            return model;
        }

        /// <summary>
        /// Same flow as ApproveRequestCommand, with false passed to ProcessRequest to reject the
        /// request.
        /// </summary>
        private Action DenyRequestCommand(RequestedApplicationViewModel model)
        {
            return () =>
            {
                Task.Run(() =>
                {
                    try
                    {
                        _serverRepository.ProcessRequest(model.RequestId, model.ApplicationId, false, UserName);
                        this.Publish(new UpdateRequestApplicationLists());
                    }
                    catch (Exception)
                    {
                        this.Publish(ConnectionStatus.Offline);
                    }
                });
            };
        }

        /// <summary>
        /// All four loads run at once and can finish in any order. Each continuation writes its
        /// result straight to the model. Only the requested and assigned lists clear a loading
        /// flag.
        /// </summary>
        private void FetchApplicationLists(ApplicationsViewModel model)
        {
            GetOptionalApplicationsList()
                .ContinueWith(s => model.OptionalApplications = s.Result);
            GetRequestableApplications()
                .ContinueWith(s => model.RequastableApplications = s.Result);
            model.ShowRequestApplications = ShowRequestApplications;

            GetRequestedApplications().ContinueWith(s =>
            {
                model.RequestedApplications = s.Result;
                model.IsLoadingRequestedApplications = false;
            });

            GetApplicationsList().ContinueWith(s =>
            {
                model.IsLoadingApplications = false;
                model.Applications = s.Result;
            });
        }

        /// <summary>
        /// The mark is set before the background call, so CanInstall turns false at once and a
        /// second click cannot queue a duplicate. A failure clears the mark so the user can retry.
        /// Success publishes UpdateApplicationLists.
        /// </summary>
        private Action Install(ApplicationViewModel model)
        {
            return () =>
            {
                if (!HasValidComputerId)
                    return;

                model.IsMarkedForInstall = true;
                Task.Run(() =>
                {
                    try
                    {
                        _serverRepository.SetSelectedApplications(ComputerId, new List<Guid> {model.ApplicationId});
                        this.Publish(new UpdateApplicationLists());
                    }
                    catch (Exception)
                    {
                        this.Publish(ConnectionStatus.Offline);
                        model.IsMarkedForInstall = false;
                    }
                });
            };
        }

        /// <summary>
        /// Creates a view model with commands for each entry and sorts them by Name with the
        /// default string ordering. A null input gives an empty collection.
        /// </summary>
        private ObservableCollection<IApplicationViewModel> OrderedAppicationList(List<ClientApplicationData> applicationDatas)
        {
            return new ObservableCollection<IApplicationViewModel>((applicationDatas?.Select(CreateApplicationModel).OrderBy(a => a.Name) ?? new ObservableCollection<IApplicationViewModel>().OrderBy(a => a)));
        }

        /// <summary>
        /// Unlike install and uninstall, success publishes no update message. The mark stays set
        /// until a refresh rebuilds the item.
        /// </summary>
        private Action Reinstall(ApplicationViewModel model)
        {
            return () =>
            {
                if (!HasValidComputerId)
                    return;

                model.IsMarkedForReinstall = true;
                Task.Run(() =>
                {
                    try
                    {
                        _serverRepository.SetReinstallApplications(ComputerId, new List<Guid> { model.ApplicationId });
                    }
                    catch (Exception)
                    {
                        this.Publish(ConnectionStatus.Offline);
                        model.IsMarkedForReinstall = false;
                    }
                });
            };
        }

        /// <summary>
        /// The request is recorded under Environment.UserName. A failure clears IsRequested so
        /// CanRequest enables the command again.
        /// </summary>
        private Action RequestCommand(ApplicationViewModel model)
        {
            return () =>
            {
                if (!HasValidComputerId)
                    return;

                model.IsRequested = true;
                Task.Run(() =>
                {
                    try
                    {
                        _serverRepository.AddClientRequest(ComputerId, new List<Guid> { model.ApplicationId }, UserName);
                        this.Publish(new UpdateRequestApplicationLists());
                    }
                    catch (Exception)
                    {
                        this.Publish(ConnectionStatus.Offline);
                        model.IsRequested = false;
                    }
                });
            };
        }

        /// <summary>
        /// Uninstall sends a single application id, where install and reinstall send a one-item
        /// list.
        /// </summary>
        private Action Uninstall(ApplicationViewModel model)
        {
            return () =>
            {
                if (!HasValidComputerId)
                    return;

                model.IsMarkedForUninstall = true;
                Task.Run(() =>
                {
                    try
                    {
                        _serverRepository.SetUninstallApplication(ComputerId, model.ApplicationId);
                        this.Publish(new UpdateApplicationLists());
                    }
                    catch (Exception)
                    {
                        this.Publish(ConnectionStatus.Offline);
                        model.IsMarkedForUninstall = false;
                    }
                });
            };
        }
    }
}
