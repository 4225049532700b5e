/*
 * Lets the user choose a server and service version, connect the control service to them and watch
 * the service status, and offers an installer update when one is found. Connecting runs on a
 * background task; on success a one-second dispatcher timer starts, which polls the server status
 * on further background tasks and marshals each result back to the UI thread. The selected server
 * and the connected flag are read from and written through to the control service, which holds
 * that state. Changing the version drops the connection and reconnects when one was open.
 */
using AccountsAdminService.Interfaces;
using BRARETEC.DataServiceManager.Properties;
using BRARETEC.Module.Core.Utils;
using Druid.MVVM.WPF4.Helpers;
using Druid.MVVM.WPF4.Services;
using Druid.MVVM.WPF4.View;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using GalaSoft.MvvmLight.Threading;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Threading;

namespace BRARETEC.DataServiceManager.ViewModel
{
    class ServerAndVersionViewModel :  Druid.MVVM.WPF4.ViewModel.ViewModelBase
    {
        private INavigationService _navService;
        private IDialogService _dialogService;
        private IAccountsAdminControlService _controlService;
        private IAccountsAdminClientDataService _dataService;
        private UpdateHelper _updateHelper;
        private DispatcherTimer _timer;

        /// <summary>
        /// Newest service version offered, and the one selected by default.
        /// </summary>
        private const int defaultServiceversion = 28;
        /// <summary>
        /// Oldest version offered; with the default it bounds AvailableServiceVersions.
        /// </summary>
        private const int earliestSupportedServiceversion = 21;
        private const int TICK_TIME = 1000;


        /// <summary>
        /// Maps lower-case server names to the address actually passed to Connect.
        /// </summary>
        private Dictionary<string, string> _replacementMap;

        public ServerAndVersionViewModel(INavigationService ns, IDialogService ds, 
            IAccountsAdminClientDataService dataService,
            IAccountsAdminControlService controlService,
            CommandLineArguments cla) : base(ns)
        {
            _navService = ns;
            _dialogService = ds;
            _dataService = dataService;
            _controlService = controlService;
            InitReplacementMap();

            // A non-blank server from the command line wins; otherwise the server saved by
            // SaveLastServer after the last successful connect is used. Going through the setter
            // pushes the choice to the control service and resets the connection state.
            SelectedServer = cla.Server.Trim().Length > 0 ? cla.Server : DataServiceManager.Properties.Settings.Default.LastServer;
            // Runs the version setter: if the control service already reports a connection, it is
            // dropped and ConnectCommand runs again with this version.
            SelectedServiceVersion = defaultServiceversion;
            _updateHelper = new UpdateHelper();
        }

        private void InitReplacementMap()
        {
            _replacementMap = new Dictionary<string, string>();
            
            // the put dictionaries assigned to user / site does not accept "localhost" as a value, so it is replaced here.
            _replacementMap.Add("localhost", "127.0.0.1");
        }

        // only performs replacement if the replacement exists.
        private string GetReplacement(string server)
        {
            string ret = server;
            if (_replacementMap.ContainsKey(server.ToLower()))
            {
                ret = _replacementMap[server.ToLower()];
            }
            return ret;
        }

 
        public bool AutoRefresh
        {
            get
            {
                return _autoRefresh;
            }
            set
            {
                _autoRefresh = value;

                // The timer is created once, on first enable, and reused; a DispatcherTimer ticks
                // on the UI thread, calling GetServiceStatus every TICK_TIME, 1000 ms.
                if (value == true)
                {
                    if (_timer == null)
                    {
                        _timer = new DispatcherTimer();
                        _timer.Interval = TimeSpan.FromMilliseconds(TICK_TIME);
                        _timer.Tick += (s, e) => { GetServiceStatus(); };
                    }
                }
                // Turning AutoRefresh off only pauses the existing timer; before the first enable
                // there is no timer and nothing happens.
                if (_timer != null)
                {
                    _timer.IsEnabled = _autoRefresh;

                }

            }

        }
        private bool _autoRefresh = false;

        /// <summary>
        /// Starts a status request; when the server is blank or the control service reports not
        /// connected it only clears the error.
        /// </summary>
        public void GetServiceStatus()
        {
            // The lock covers only the checks and the start of the task; the request and its
            // continuation run after the lock is released.
            lock (_getStatusLock)
            {
                ClearError();
                if (IsServerValid && IsConnected)
                {
                    // Busy is set only when a status request is actually made.
                    SetBusy(true);
                    System.Threading.Tasks.Task.Factory.StartNew(() =>
                    {


                        // Defaults kept if the call throws: the exception is swallowed and the
                        // result stays AnError, which the continuation reports as Unknown with an
                        // error message.
                        var result = new GetStatusResult
                        {
                            ServiceResult = ServiceResultMessageEnum.AnError,
                            Status = ServiceStatusEnum.Disconnected
                        };

                        ServiceStatusEnum svcStatus = ServiceStatusEnum.Unknown;
                        ServiceResultMessageEnum svcResult = ServiceResultMessageEnum.AnError;


                        try
                        {


                            svcResult = _controlService.GetServerStatus(SelectedServer, out svcStatus);
                            result.ServiceResult = svcResult;
                            result.Status = svcStatus;



                        }
                        catch (Exception)
                        {
                        }
                        return result;
                    }


                        ).ContinueWith((t) =>
                        {

                            DispatcherHelper.CheckBeginInvokeOnUI(() =>
                            {
                                // Only a Success result is trusted; any other result code shows
                                // Unknown and puts the code's description in CurrentError.
                                if (t.Result.ServiceResult == ServiceResultMessageEnum.Success)
                                {
                                    ServiceStatus = t.Result.Status;
                                }
                                else
                                {
                                    ServiceStatus = ServiceStatusEnum.Unknown;
                                    this.CurrentError = string.Format("Unable to determine service status ({0})", t.Result.ServiceResult.GetEnumDescription());
                                }

                                // Busy is cleared only for Unknown, Stopped and Started; any other
                                // reported status leaves IsBusy set, and CanChangeVersion false,
                                // until a later poll returns one of these.
                                if (ServiceStatus == ServiceStatusEnum.Unknown || ServiceStatus == ServiceStatusEnum.Stopped ||
                                    ServiceStatus == ServiceStatusEnum.Started)
                                {
                                    SetBusy(false);
                                }
                            });
                        });

                }
            }
        }
        object _getStatusLock = new object();

        private void ClearError()
        {
            CurrentError = string.Empty;
        }
        /// <summary>
        /// CanChangeVersion is derived from IsBusy, so it is raised here by hand.
        /// </summary>
        public void SetBusy(bool isBusy)
        {
            IsBusy = isBusy;
            RaisePropertyChanged(() => CanChangeVersion);

        }
        public string CurrentError
        {
            get { return _error; }
            set { Set(() => CurrentError, ref _error, value); }
        }
        private string _error = string.Empty;
        private bool IsServerValid
        {
            get
            {
                return SelectedServer.Trim().Length > 0;
            }
        }

        public string SelectedServer
        {
            get
            {

                // Each read fetches the server from the control service and overwrites the backing
                // field, so the control service's value wins over the one last assigned here.
                _selectedServer = _controlService.GetSelectedServer();
                return _selectedServer;
            }
            set
            {
                // Every assignment, even of the same server, is pushed to the control service and
                // marks the connection closed and the status Disconnected.
                Set(() => this.SelectedServer, ref this._selectedServer, value);
                _controlService.SetSelectedServer(value);
                IsConnected = false;
                ServiceStatus = ServiceStatusEnum.Disconnected;
                RaisePropertyChanged(() => CanConnect);
                RaisePropertyChanged(() => ServiceStatus);
            }
        }
        private string _selectedServer = string.Empty;



        public ServiceStatusEnum ServiceStatus
        {
            get { return _serviceStatus; }
            set
            {
                if (Set(() => ServiceStatus, ref this._serviceStatus, value))
                {

                    // Refreshes ServicePrompt and CanConnect, both derived from the status.
                    RaisePropertyChanged(() => ServicePrompt);
                    RaisePropertyChanged(() => ServiceStatus);
                    RaisePropertyChanged(() => CanConnect);
                }
            }
        }
        private ServiceStatusEnum _serviceStatus = ServiceStatusEnum.Disconnected;

        public string ServicePrompt
        {
            get
            {
                if (ServiceStatus == ServiceStatusEnum.Connecting || ServiceStatus == ServiceStatusEnum.Disconnected)
                    return Resources.DataServiceManager_DiconnectedPrompt;
                else
                    return Resources.DataServiceManager_ServiceStatusPrompt;
            }
        }

        public bool IsConnected
        {
            get
            {
                // Each read asks the control service and refreshes the backing field, so the
                // setter's change test compares against the last value read.
                _isConnected = _controlService.IsControlServiceConnected();
                return _isConnected;
            }
            private set
            {
                // On a real change the value is written to the control service and AutoRefresh
                // follows it, so connecting starts status polling and disconnecting stops it.
                if (Set(() => IsConnected, ref _isConnected, value))
                {
                    _controlService.SetControlServiceConnected(value);
                    RaisePropertyChanged(() => CanConnect);

                    // default to auto refresh when connecting.
                    AutoRefresh = value;
                }
            }
        }
        private bool _isConnected;

        public override void OnClosing(Action<bool> closingAction)
        {
            // While busy the close is not confirmed: closingAction is not invoked.
            if (!IsBusy)
            {
                if (AutoRefresh)
                {
                    // Stops polling; _timer exists here because AutoRefresh only becomes true
                    // through the setter that creates it.
                    _timer.IsEnabled = false;
                }

                // Hands the last status to the control service through SetServiceStatus.
                _controlService.SetServiceStatus((int)ServiceStatus);
                closingAction.Invoke(true);
            }
        }

        protected override void OnViewActivated()
        {
            // The status is taken from the control service first, so a status stored there with
            // SetServiceStatus is shown on return.
            ServiceStatus = (ServiceStatusEnum)_controlService.GetServiceStatus();
            ClearError();

            if (AutoRefresh)
            {
                // If polling was on before the view was left, the connected flag and the timer are
                // turned back on.
                IsConnected = true; 
                _timer.IsEnabled = true;
            }

            // The update search runs again on every activation.
            FindLatestUpdate();

            base.OnViewActivated();
        }

        private RelayCommand _connectControlCommand;

        public RelayCommand ConnectCommand
        {
            get
            {
                if (_connectControlCommand == null)
                {
                    // Created lazily; the work runs only while CanConnect holds, so clicks during
                    // Connecting are ignored.
                    _connectControlCommand = new RelayCommand(() =>
                    {
                        if (CanConnect)
                        {
                            ClearError();
                            SetBusy(true);
                            // Connecting makes CanConnect false and makes SelectedServiceVersion
                            // ignore assignments until the attempt ends.
                            ServiceStatus = ServiceStatusEnum.Connecting;



                            System.Threading.Tasks.Task.Factory.StartNew(() =>
                            {
                                return _controlService.Connect(GetReplacement(SelectedServer), SelectedServiceVersion, "DataServiceManager");
                            }

                            ).ContinueWith((t) =>
                            {

                                DispatcherHelper.CheckBeginInvokeOnUI(() =>
                                {
                                    // A thrown exception is treated like an AnError result, so
                                    // t.Result is read only when the task did not fault.
                                    var connectResult = t.Exception == null ? t.Result : ServiceResultMessageEnum.AnError;
                                    if (connectResult == ServiceResultMessageEnum.Success)
                                    {
                                        // Setting IsConnected turns on AutoRefresh and starts
                                        // polling; the server name as typed, not its replacement,
                                        // is saved for the next start.
                                        IsConnected = true;
                                        SaveLastServer();
                                    }
                                    else
                                    {
                                        IsConnected = false;
                                        ServiceStatus = ServiceStatusEnum.Unknown;
                                        // The message uses the typed server and the description of
                                        // the result code.
                                        this.CurrentError = string.Format("Attempt to connect to {0} failed: {1}", SelectedServer, connectResult.GetEnumDescription());
                                    }
                                    SetBusy(false);
                                    RaisePropertyChanged(() => ServiceStatus);
                                });
                            });
                        }
                    });
                }
                return _connectControlCommand;
            }
        }
        private void SaveLastServer()
        {
            // Persisted in the user settings and read back by the constructor when no server comes
            // from the command line.
            DataServiceManager.Properties.Settings.Default.LastServer = SelectedServer;
            DataServiceManager.Properties.Settings.Default.Save();
        }


        #region Update management


        /// <summary>
        /// These auto-properties raise no change events themselves, so FindLatestUpdate raises them
        /// after setting them.
        /// </summary>
        public string PathToUpdateExe
        {
            get;
            private set;
        }
        public string NewVersionAvailableString
        {
            get;
            private set;
        }
        public string NewUpdateDescriptionString
        {
            get;
            private set;
        }
        public bool SearchedForUpdate
        {
            get;
            private set;
        }
        private void FindLatestUpdate()
        {

            // The search runs on a background task; the continuation runs even if the search
            // threw, and copies whatever the helper holds.
            Task.Factory.StartNew(() =>
            {
                _updateHelper.FindLatestMajorUpdate();
            }
            ).ContinueWith((t) => {

                DispatcherHelper.CheckBeginInvokeOnUI(() =>
                {
                    PathToUpdateExe = _updateHelper.PathToLatestUpdate;
                    // When no update version is found the text ends after "Available " with
                    // nothing appended.
                    NewVersionAvailableString = "New Version Available " + _updateHelper.UpdateVersion?.ToString();

                    // The version shown in the text is this assembly's version, taken from its
                    // name.
                    var appVersion = typeof(ServerAndVersionViewModel).Assembly.GetName().Version;
                    if (UpdateHelper.IsClientApplicationInstalled)
                    {
                        NewUpdateDescriptionString = $"We've got an update ready for your client ({appVersion}). This will update both your client and data service on this computer. If you're ready to update, click Install now.";
                    }
                    else
                    {
                        NewUpdateDescriptionString = $"We've got an update ready for your data service ({appVersion}). If you're ready to update, click Install now.";
                    }
                  
                    SearchedForUpdate = true;
                    RaisePropertyChanged(() => SearchedForUpdate);
                    RaisePropertyChanged(() => NewVersionAvailableString);
                    RaisePropertyChanged(() => NewUpdateDescriptionString);
                    RaisePropertyChanged(() => PathToUpdateExe);


                });
            });
        }


        private RelayCommand _installUpdateCommand;

        public RelayCommand InstallUpdateCommand
        {
            get
            {
                if (_installUpdateCommand == null)
                {
                    _installUpdateCommand = new RelayCommand(() =>
                    {

                        // Does nothing when no installer path was found.
                        if (!string.IsNullOrEmpty(PathToUpdateExe))
                        {
                            if (_updateHelper.IsValidUpdate(PathToUpdateExe))
                            {
                                // Without the client application installed, the installer receives
                                // DataServiceOnly=1; otherwise it gets no arguments.
                                var args = UpdateHelper.IsClientApplicationInstalled ? "" : "DataServiceOnly=1";
                                try
                                {
                                    Process.Start(PathToUpdateExe, args);
                                    // close this instance of the app.
                                    Environment.Exit(0);
                                }
                                catch (Exception ex)
                                {
                                    // Exit is reached only when Process.Start returned; a failure
                                    // to start leaves the app running and shows the reason.
                                    this.CurrentError = string.Format("Unable to start the update installer: {0}", ex.Message);
                                }

                            }
                            else
                            {
                                // An installer that fails IsValidUpdate is dropped and the
                                // helper's cached results reset, and the cleared path is pushed to
                                // the view.
                                PathToUpdateExe = string.Empty;
                                _updateHelper.ResetCachedValues();

                                RaisePropertyChanged(() => PathToUpdateExe);

                            }
                        }

                    });
                }
                return _installUpdateCommand;
            }
        }



        #endregion

        #region Service version (constants and properties)

     
        public bool CanConnect
        {
            // Example: a non-blank server, a control service reporting not connected and status
            // Disconnected give true.
            get { return IsServerValid && !IsConnected && ServiceStatus != ServiceStatusEnum.Connecting; }
        }

        public bool CanChangeVersion
        {
            // The version choice is locked while a connect or status request is busy.
            get { return !IsBusy; }
        }

        public List<int> AvailableServiceVersions
        {
            get
            {
                if (_availableServiceVersions == null)
                {
                    // Range from 21 with 28 - 21 + 1 = 8 values gives 21 through 28, built once
                    // and cached.
                    _availableServiceVersions = Enumerable.Range(earliestSupportedServiceversion, (defaultServiceversion - earliestSupportedServiceversion + 1)).ToList();
                }
                return _availableServiceVersions;
            }
        }
        private List<int> _availableServiceVersions;

        public int SelectedServiceVersion
        {
            get
            {
                return _selectedServiceVersion;
            }
            set
            {
                // While a connect is in progress the assignment is silently ignored and the old
                // version kept.
                if (ServiceStatus != ServiceStatusEnum.Connecting)
                {
                    Set(() => SelectedServiceVersion, ref _selectedServiceVersion, value);
                    ClearError();
                    // The connection state is read before IsConnected is set to false; reading it
                    // afterwards would no longer show whether a reconnect is needed.
                    bool shouldReconnect = false;
                    if (IsConnected)
                    {
                        shouldReconnect = true;
                    }
                    IsConnected = false;
                    // These steps run even when the version is unchanged, so reselecting the same
                    // version still drops and, if connected, redoes the connection.
                    ServiceStatus = ServiceStatusEnum.Disconnected;
                    RaisePropertyChanged(() => ServiceStatus);
                    RaisePropertyChanged(() => CanConnect);

                    // Reconnects only when a connection was open and a server is set; otherwise
                    // the user must connect again.
                    if (IsServerValid & shouldReconnect)
                    {
                        // The ConnectCommand getter creates the command lazily if needed.
                        ConnectCommand.Execute(null);
                    }

                }
            }
        }
        private int _selectedServiceVersion = defaultServiceversion;

        #endregion

    }

    /// <summary>
    /// Carries the result code and the status from the background status request to its
    /// continuation.
    /// </summary>
    internal class GetStatusResult
    {
        public ServiceResultMessageEnum ServiceResult { get; set; }
        public ServiceStatusEnum Status { get; set; }
    }
}
