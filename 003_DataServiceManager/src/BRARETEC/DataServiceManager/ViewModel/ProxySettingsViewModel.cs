/*
 * Lets the user view and change the proxy settings that the data service holds for the server
 * chosen through the control service. On activation it connects the control service and reads back
 * the server and service status. When the service is Started, it connects the data service on a
 * background task and loads the stored settings into its properties. The Set command validates the
 * address, writes the settings back and broadcasts ProxySettingsChanged through the messenger. On
 * closing, the data service is disconnected and the control service is connected again and given
 * the current status.
 */
using AccountsAdminDataService.Model;
using AccountsAdminService.Interfaces;
using BRARETEC.DataServiceManager.Properties;
using BRARETEC.Module.Core;
using BRARETEC.Module.Core.Logging;
using Druid.MVVM.WPF4.Helpers;
using Druid.MVVM.WPF4.Services;
using Druid.MVVM.WPF4.View;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using GalaSoft.MvvmLight.Threading;
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;

namespace BRARETEC.DataServiceManager.ViewModel
{
    public class ProxySettingsViewModel : Druid.MVVM.WPF4.ViewModel.ViewModelBase
    {
        private IAccountsAdminClientDataService _dataService;
        private IAccountsAdminControlService _controlService;
        private IDialogService _dialogService;

        public ProxySettingsViewModel(INavigationService ns, IDialogService ds, IAccountsAdminClientDataService dataService, IAccountsAdminControlService controlService) : base(ns)
        {
            _dataService = dataService;
            _controlService = controlService;
            _dialogService = ds;
            // Seeds the server from the control service; the setter also clears
            // IsDataServiceConnected, so a new instance starts as not connected.
            SelectedServer = _controlService.GetSelectedServer();
        }

        public override void CheckViewCanBeShown(Action<bool> resultAction)
        {
            // The view is shown only when loading succeeds; when the data service is missing or
            // not connected nothing is loaded and the result still counts as success, so the view
            // opens with empty fields.
            resultAction.Invoke(LoadProxySettings());
        }

        private bool LoadProxySettings()
        {
            // Starts as Success so that the not-connected path returns true; only a failed load
            // call changes it.
            ServiceResultMessageEnum result = ServiceResultMessageEnum.Success;

            if(_dataService != null && _dataService.IsConnected)
            {
                AccountsAdminDataService.Model.ProxySettings settings = _dataService.LoadProxySettings(ref result);

                if(result == ServiceResultMessageEnum.Success)
                {
                    // Assigning UseProxy from stored values would mark it as user-modified
                    // whenever the value differs, so the flag is saved and restored around the
                    // assignment; CanApplySettings is then raised because the restored flag
                    // changed without notification.
                    bool useProxyHasBeenModified = _useProxyHasBeenModified;
                    UseProxy = settings.UseProxy;
                    _useProxyHasBeenModified = useProxyHasBeenModified;
                    RaisePropertyChanged(() => CanApplySettings);
                    // The address and credentials are assigned after UseProxy because setting
                    // UseProxy to false empties them; in the other order the values just loaded
                    // would be wiped.
                    ProxyAddress = settings.Address;
                    Username = settings.Username;
                    Password = settings.Password;
                    Domain = settings.Domain;
                }
            }
            return result == ServiceResultMessageEnum.Success;
        }

        public override void OnClosing(Action<bool> closingAction)
        {

            // While a connection attempt is busy the close is not confirmed: closingAction is not
            // invoked.
            if (!IsBusy)
            {
                if (_dataService.IsConnected)
                {
                    _dataService.Disconnect();
                    IsDataServiceConnected = false;
                }

                // Reconnects the control service with the current server and hands it the status
                // shown here through SetServiceStatus, which OnViewActivated reads back through
                // GetServiceStatus.
                _controlService.Connect(SelectedServer, _controlService.GetServiceVersion(), "DataServiceManager");
                _controlService.SetServiceStatus((int)ServiceStatus);
                closingAction.Invoke(true);
            }
        }


        #region Commands

        #region Set
        private RelayCommand _setProxyCommand;
        public RelayCommand SetProxyCommand
        {
            get
            {
                if (_setProxyCommand == null)
                {
                    // Created lazily on first get; the save runs only while the data service
                    // reports connected, otherwise the command does nothing and shows no message.
                    _setProxyCommand = new RelayCommand(() =>
                    {
                        if (_dataService.IsConnected)
                        {
                            DoSave();
                        }
                    });
                }
                return _setProxyCommand;
            }
        }

        #endregion


        #endregion

        /// <summary>
        /// Becomes true the first time UseProxy is assigned a different value and then stays true,
        /// even if switched back, until OnViewActivated clears it or LoadProxySettings restores it.
        /// Example: false to true sets it; true back to false leaves it true, so CanApplySettings
        /// still allows saving the turn-off.
        /// </summary>
        private bool _useProxyHasBeenModified;


        #region OnActivate / Connect

        protected override void OnViewActivated()
        {
            _useProxyHasBeenModified = false;
            _controlService.Connect(SelectedServer, _controlService.GetServiceVersion(), "DataServiceManager");
            // Read back after Connect so the property reflects the server the control service
            // actually holds; assigning it also clears IsDataServiceConnected, which the checks
            // below set again.
            SelectedServer = _controlService.GetSelectedServer();
            // The control service returns the status as an int, cast to the enum here; Unknown is
            // then shown as Disconnected.
            ServiceStatus = (ServiceStatusEnum)_controlService.GetServiceStatus();

            if (ServiceStatus == ServiceStatusEnum.Unknown)
            {
                ServiceStatus = ServiceStatusEnum.Disconnected;
            }

            // The data service is contacted only when the service reports Started and a server is
            // chosen; when it is already connected, the flag is set again and the settings loaded.
            // Otherwise the connected flag is cleared.
            if (ServiceStatus == ServiceStatusEnum.Started)
            {
                if(!string.IsNullOrEmpty(SelectedServer))
                {
                    if(!_dataService.IsConnected)
                    {
                        TryConnect();
                    }
                    else
                    {
                        IsDataServiceConnected = true;
                        LoadProxySettings();
                    }
                }
            }
            else
            {
                IsDataServiceConnected = false;
            }

            base.OnViewActivated();
        }

 

        /// <summary>
        /// Returns true only when validation and saving both succeed; every failure is reported in
        /// an error dialog owned by the current view rather than through CurrentError.
        /// </summary>
        private bool DoSave()
        {
            bool result = false;
            // Replaced by the list CanSave creates through its out parameter.
            List<string> validationErrors = new List<string>();
            if (CanSave(out validationErrors))
            {
                if (Save())
                {
                    result = true;
                    // Sent only after a successful save, so listeners on the messenger can reload
                    // the proxy settings.
                    MessengerInstance.Send<MessagesEnum>(MessagesEnum.ProxySettingsChanged);
                }
                else
                {
                    _dialogService.ShowMessage(_view, new MessageArgs(MessageTypeEnum.Error,
                                                                     "Error",
                                                                     "The proxy settings could not be saved.",
                                                                     MessageBoxButton.OK));
                }
            }
            else
            {
                // All validation messages are joined, one per line, into a single dialog.
                _dialogService.ShowMessage(_view, new MessageArgs(MessageTypeEnum.Error,
                                                                 "Error",
                                                                 string.Join(Environment.NewLine, validationErrors),
                                                                 MessageBoxButton.OK));
            }

            return result;
        }

        private bool CanSave(out List<string> validationErrors)
        {
            bool result = true;
            validationErrors = new List<string>();

            // CurrentError is cleared even though failures here are returned in the list.
            ClearError();

            // The checks do not stop at the first failure, so the connection and address messages
            // can be reported together.
            if (!IsDataServiceConnected)
            {
                validationErrors.Add(string.Format(Resources.ServerNotConnected));
                result = false;
            }

            #region Url validation

            if (UseProxy)
            {
                if (string.IsNullOrEmpty(ProxyAddress) ||
                    !Uri.TryCreate(ProxyAddress, UriKind.Absolute, out var uriResult) ||
                    (uriResult.Scheme != Uri.UriSchemeHttp && uriResult.Scheme != Uri.UriSchemeHttps))
                {
                    validationErrors.Add(string.Format(Resources.InvalidProxyError));
                    result = false;
                }
            }

            #endregion
            return result;
        }

        public bool Save()
        {
            ServiceResultMessageEnum result = ServiceResultMessageEnum.Success;
            try
            {
                // Null fields are sent as empty strings, so the service receives no null text
                // values from here.
                AccountsAdminDataService.Model.ProxySettings settings = new AccountsAdminDataService.Model.ProxySettings
                {
                    UseProxy = this.UseProxy,
                    Address = this.ProxyAddress ?? string.Empty,
                    Username = this.Username ?? string.Empty,
                    Password = this.Password ?? string.Empty,
                    Domain = this.Domain ?? string.Empty
                };
                _dataService.SaveProxySettings(settings, ref result);
            }
            catch (Exception ex)
            {
                result = ServiceResultMessageEnum.AnError;
                Log.WriteException($"{nameof(ProxySettingsViewModel)}.{nameof(Save)}", ex, true);
            }
            return result == ServiceResultMessageEnum.Success;
        }

        private void UndoChanges()
        {
            // Reverts the fields by reloading the stored settings from the data service.
            LoadProxySettings();
        }



        /// <summary>
        /// Connects the data service off the UI thread. Setting Connecting also clears
        /// IsDataServiceConnected through the ServiceStatus setter, and IsBusy makes OnClosing
        /// refuse until the continuation clears it.
        /// </summary>
        private void TryConnect()
        {
            IsBusy = true;
            ServiceStatus = ServiceStatusEnum.Connecting;
            System.Threading.Tasks.Task.Factory.StartNew(() =>
            {
                return _dataService.Connect_Raw(SelectedServer, _controlService.GetServiceVersion());
            }).ContinueWith((t) =>
            {
                // The continuation runs on a pool thread, so all state changes are marshalled to
                // the UI dispatcher.
                DispatcherHelper.CheckBeginInvokeOnUI(() =>
                {
                    if (!t.IsFaulted && t.Result == ServiceResultMessageEnum.Success)
                    {
                        IsDataServiceConnected = true;
                        // Started is set after the connected flag; the ServiceStatus setter keeps
                        // the flag only if the data service itself reports connected.
                        ServiceStatus = ServiceStatusEnum.Started;
                        LoadProxySettings();
                    }
                    else
                    {
                        IsDataServiceConnected = false;
                        ServiceStatus = ServiceStatusEnum.Unknown;
                        // The message shows the innermost exception when the connect call threw,
                        // otherwise the description of the returned result code.
                        CurrentError = string.Format(Resources.ServerConnectFailed, SelectedServer, t.IsFaulted ? t.Exception.GetBaseException().Message : t.Result.GetEnumDescription());
                    }
                    IsBusy = false;
                });
            });
        }

        public bool IsDataServiceConnected
        {
            get { return _isDataServiceConnected; }
            private set
            {
                // Set already raises this property; the extra notifications refresh the bindings
                // that depend on the connection, including UseProxy.
                if (Set(() => IsDataServiceConnected, ref _isDataServiceConnected, value))
                {
                    RaisePropertyChanged(() => IsDataServiceConnected);
                    RaisePropertyChanged(() => CanApplySettings);
                    RaisePropertyChanged(() => UseProxy);
                }
            }
        }
        private bool _isDataServiceConnected;

        private void CloseWindow(BaseWindow window)
        {
            if (window != null)
            {
                window.Close();
            }
        }

        /// <summary>
        /// Empties the address and credentials when the proxy is switched off; the address becoming
        /// empty also clears HasProxyAddress.
        /// </summary>
        private void ClearSettings()
        {
            ProxyAddress = string.Empty;
            Username = string.Empty;
            Password = string.Empty;
            Domain = string.Empty;
        }

        private const int TICK_TIME = 1000;

        #endregion

        #region Error

        private void ClearError()
        {
            CurrentError = string.Empty;
        }

        public string CurrentError
        {
            get { return _error; }
            set { Set(() => CurrentError, ref _error, value); }
        }
        private string _error = string.Empty;

        #endregion

        #region Control service

        public string SelectedServer
        {
            get { return _selectedServer; }
            set
            {
                // Unlike the other setters, the follow-up steps run even when the value is
                // unchanged, so assigning any server, the same one included, clears the
                // data-service connected flag.
                Set(() => this.SelectedServer, ref this._selectedServer, value);
                IsDataServiceConnected = false;
                RaisePropertyChanged(() => SelectedServer);
                RaisePropertyChanged(() => CanConnect);
            }
        }
        private string _selectedServer = string.Empty;
        #endregion

        #region Service state

        public ServiceStatusEnum ServiceStatus
        {
            get { return _serviceStatus; }
            set
            {
                // Only a real change triggers the extra work; any status other than Started, or a
                // data service that is not connected, clears the connected flag.
                if (Set(() => ServiceStatus, ref this._serviceStatus, value))
                {
                    RaisePropertyChanged(() => ServicePrompt);
                    if (ServiceStatus != ServiceStatusEnum.Started || !_dataService.IsConnected)
                    {
                        IsDataServiceConnected = false;
                        RaisePropertyChanged(() => IsDataServiceConnected);
                    }
                }
            }
        }
        private ServiceStatusEnum _serviceStatus = ServiceStatusEnum.Disconnected;

        public string ServicePrompt
        {
            get
            {
                // Connecting and Disconnected share the disconnected prompt; every other status,
                // Unknown included, uses the status prompt.
                if (ServiceStatus == ServiceStatusEnum.Connecting || ServiceStatus == ServiceStatusEnum.Disconnected)
                    return Resources.DataServiceManager_DiconnectedPrompt;
                else
                    return Resources.DataServiceManager_ServiceStatusPrompt;
            }
        }

        #endregion

        #region Proxy settings
        public bool UseProxy
        {
            get { return _useProxy; }
            set
            {
                // Once the flag is set it is not recomputed here, so it only moves from false to
                // true.
                if (!_useProxyHasBeenModified)
                {
                    _useProxyHasBeenModified = (value != _useProxy);
                }

                if (Set(() => UseProxy, ref _useProxy, value))
                {
                    RaisePropertyChanged(() => UseProxy);
                    RaisePropertyChanged(() => CanApplySettings);

                    if (!value)
                    {
                        ClearSettings();
                    }
                }
            }
        }
        private bool _useProxy;

        public bool CanConnect
        {
            // Example: a non-blank server, no data-service connection and status Disconnected give
            // true; while Connecting it is false.
            get { return IsServerValid && !IsDataServiceConnected && ServiceStatus != ServiceStatusEnum.Connecting; }
        }

        private bool IsServerValid
        {
            get
            {
                // A whitespace-only name counts as no server.
                return SelectedServer.Trim().Length > 0;
            }
        }

        public string ProxyAddress
        {
            get { return _proxyAddress; }
            set
            {
                if (Set(() => ProxyAddress, ref _proxyAddress, value))
                {
                    // Recomputed only when the address actually changes, which keeps
                    // CanApplySettings in step with the text.
                    HasProxyAddress = value.Length > 0;
                }
            }
        }
        private string _proxyAddress;

        public string Username
        {
            get { return _username; }
            set { Set(() => Username, ref _username, value); }
        }
        private string _username;

        public string Password
        {
            get { return _password; }
            set { Set(() => Password, ref _password, value); }
        }
        private string _password;

        public string Domain
        {
            get { return _domain; }
            set { Set(() => Domain, ref _domain, value); }
        }
        private string _domain;

        public bool HasProxyAddress
        {
            get { return _hasProxyAddress; }
            // Raises CanApplySettings on every assignment, even when the value did not change.
            private set { Set(() => HasProxyAddress, ref _hasProxyAddress, value);
                RaisePropertyChanged(() => CanApplySettings);
            }
        }
        private bool _hasProxyAddress;

        public bool CanApplySettings
        {
            get
            {
                // Reads the backing field directly. Example: connected, UseProxy untouched and an
                // empty address give false; typing an address or toggling UseProxy makes it true.
                return _isDataServiceConnected && (_useProxyHasBeenModified || HasProxyAddress);
            }
        }
        #endregion
    }
}
