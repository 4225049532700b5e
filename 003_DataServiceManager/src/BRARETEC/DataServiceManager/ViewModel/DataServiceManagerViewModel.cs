/*
 * Backs a WPF view that starts, stops and monitors a remote service, and edits the
 * licence-caching, major-version-update and analytics settings of a connected data service. A
 * control-service client supplies the selected server, the stored status and the start/stop calls,
 * while a separate data-service client is connected only while the service reports Running. Long
 * calls run on Task.Factory tasks, and their continuations return to the UI thread through
 * DispatcherHelper, where status, error text and busy state are updated and PropertyChanged is
 * raised for dependent properties. A dispatcher timer, switched on and off with the
 * control-service connection flag, polls status every second. A status change to Running triggers
 * a data-service connect, and any other change resets the settings to defaults.
 */
using Druid.MVVM.WPF4.ViewModel;
using Druid.MVVM.WPF4.Services;
using AccountsAdminService.Interfaces;
using System.Windows.Threading;
using System.Threading.Tasks;
using Druid.MVVM.WPF4.Helpers;
using GalaSoft.MvvmLight.Command;
using GalaSoft.MvvmLight.Threading;
using System.Windows;
using BRARETEC.DataServiceManager.Properties;
using BRARETEC.Module.Core.Utils;
using System.Collections.Generic;
using System;
    
namespace BRARETEC.DataServiceManager.ViewModel
{
    public class DataServiceManagerViewModel : ViewModelBase
    {
        INavigationService _navService;
        IDialogService _dialogService;
        /// <summary>
        /// The control-service client holds the selected server and the stored status; every call
        /// that needs the server reads SelectedServer, which queries this client again.
        /// </summary>
        IAccountsAdminControlService _controlService;
        IAccountsAdminClientDataService _dataService;

        /// <summary>
        /// Dispatcher timer to auto refresh the service status.
        /// </summary>
        private DispatcherTimer _timer;
        /// <summary>
        /// Interval in milliseconds for the auto-refresh timer, giving one status poll per second.
        /// </summary>
        private const int TICK_TIME = 1000;
        /// <summary>
        /// Maps lowercase server names to the address passed to Start and Shutdown;
        /// InitReplacementMap fills it once in the constructor.
        /// </summary>
        private Dictionary<string, string> _replacementMap;

        /// <summary>
        /// Backing flag for AutoRefresh; OnClosing and OnViewActivated read it to decide whether to
        /// touch _timer, which exists once AutoRefresh has been set true.
        /// </summary>
        private bool _autoRefresh;

        /// <summary>
        /// The map must be filled before anything calls GetReplacement. Assigning SelectedServer
        /// writes the value back through _controlService.SetSelectedServer and raises the
        /// CanStartStop and CanConnect notifications.
        /// </summary>
        public DataServiceManagerViewModel(INavigationService ns, IDialogService ds, IAccountsAdminClientDataService dataService, IAccountsAdminControlService controlService, CommandLineArguments cla) : base(ns)
        {
            _navService = ns;
            _dialogService = ds;
            _dataService = dataService;
            _controlService = controlService;

            InitReplacementMap();

            SelectedServer = _controlService.GetSelectedServer();
        }

        private void InitReplacementMap()
        {
            _replacementMap = new Dictionary<string, string>();
            _replacementMap.Add("localhost", "127.0.0.1");
        }

        private string GetReplacement(string server)
        {
            string s = server;
            if (_replacementMap.ContainsKey(server.ToLower()))
                s = _replacementMap[server.ToLower()];
            return s;
        }


        /// <summary>
        /// Creates the timer lazily the first time this is set true and reuses it afterwards;
        /// setting false only disables it, so the tick handler is attached once. Setting false
        /// before any true leaves _timer null.
        /// </summary>
        public bool AutoRefresh
        {
            get { return _autoRefresh; }
            set
            {
                _autoRefresh = value;
                if (value && _timer == null)
                {
                    _timer = new System.Windows.Threading.DispatcherTimer();
                    _timer.Interval = TimeSpan.FromMilliseconds(TICK_TIME);
                    // Ticks run on the dispatcher thread, so the poll and the notifications for
                    // the toggle caption and CanStartStop happen on the UI thread.
                    _timer.Tick += (s, e) =>
                    {
                        GetServiceStatus();
                        RaisePropertyChanged(() => ToggleButtonText);
                        RaisePropertyChanged(() => CanStartStop);
                    };
                }
                if (_timer != null)
                    _timer.IsEnabled = _autoRefresh;
            }
        }

        /// <summary>
        /// Serialises the synchronous part of GetServiceStatus, which reads the previous status,
        /// clears the error and starts the task; the continuation runs later on the UI thread
        /// outside the lock.
        /// </summary>
        object _getStatusLock = new object();
        /// <summary>
        /// Polls the control service on a background task only when a server is set and the control
        /// service is connected; otherwise it just clears the error. The previous status is
        /// captured before the request so the continuation can react to a change only.
        /// </summary>
        public void GetServiceStatus()
        {
            lock (_getStatusLock)
            {
                var previousServiceStatus = this.ServiceStatus;
                ClearError();
                if (IsServerValid && IsConnected)
                {
                    Task.Factory.StartNew<GetStatusResult>(() =>
                    {
                        GetStatusResult r = new GetStatusResult() { ServiceResult = (ServiceResultMessageEnum)TICK_TIME, Status = ServiceStatusEnum.Unknown };
                        ServiceStatusEnum s;
                        ServiceResultMessageEnum res = (ServiceResultMessageEnum)TICK_TIME;
                        // Any exception from GetServerStatus is swallowed, so the task completes
                        // normally with r still holding its initial values, and reading t.Result
                        // in the continuation does not rethrow it.
                        try
                        {
                            res = _controlService.GetServerStatus(SelectedServer, out s);
                            r.ServiceResult = res;
                            r.Status = s;
                        }
                        catch (Exception) { }
                        return r;
                    }).ContinueWith(t => DispatcherHelper.CheckBeginInvokeOnUI(() =>
                    {
                        // A non-success result forces Unavailable and records the result's enum
                        // description as the error text.
                        if (t.Result.ServiceResult == ServiceResultMessageEnum.Success)
                        {
                            ServiceStatus = t.Result.Status;
                        }
                        else {
                            ServiceStatus = ServiceStatusEnum.Unavailable;
                            CurrentError = "Unable to determine service status (" + EnumHelper.GetEnumDescription(t.Result.ServiceResult) + ")";
                        }
                        // Busy is cleared only once the status settles at Unavailable, Stopped or
                        // Running, so a busy flag set by StartService or StopService stays on
                        // through Starting and Stopping until a poll sees a settled state.
                        if (ServiceStatus == ServiceStatusEnum.Unavailable || ServiceStatus == ServiceStatusEnum.Stopped || ServiceStatus == ServiceStatusEnum.Running) SetBusy(false);
                        // Acts only on a change. For example, Stopped to Running calls
                        // TryConnectDS once, Running to Stopped or Unavailable resets the licence
                        // and major-version settings, and repeated Running polls reconnect
                        // nothing.
                        if (previousServiceStatus != this.ServiceStatus)
                        {
                            if (ServiceStatus == ServiceStatusEnum.Running)
                            {
                                TryConnectDS();
                            }
                            else {
                                DefaultLicenceCacheSettings();
                                DefaultMajorVersionUpdateSettings();
                            }
                        }
                    }));
                }
            }
        }

        ServiceStatusEnum _serviceStatus = ServiceStatusEnum.Unknown;
        /// <summary>
        /// When Set reports a change, ServicePrompt and CanConnect are also notified, because their
        /// getters read this value; ToggleButtonText and CanStartStop are notified separately by
        /// the timer tick and the start/stop continuations.
        /// </summary>
        public ServiceStatusEnum ServiceStatus
        {
            get { return _serviceStatus; }
            set {
                if (Set<ServiceStatusEnum>(() => ServiceStatus, ref _serviceStatus, value))
                {
                    RaisePropertyChanged(() => ServiceStatus);
                    RaisePropertyChanged(() => ServicePrompt);
                    RaisePropertyChanged(() => CanConnect);
                }
                 
            }
        }

        /// <summary>
        /// Disconnected and Unknown show the disconnected prompt; every other status shows the
        /// status prompt.
        /// </summary>
        public string ServicePrompt
        {
            get { 
                return (ServiceStatus == ServiceStatusEnum.Disconnected || ServiceStatus == ServiceStatusEnum.Unknown 
                    ? Resources.DataServiceManager_DiconnectedPrompt
                    : Resources.DataServiceManager_ServiceStatusPrompt);
            }
        }

        private bool _suportsLicenceCaching;
        public bool SuportsLicenceCaching
        {
            get { return _suportsLicenceCaching; }
            set { if (Set<bool>(() => SuportsLicenceCaching, ref _suportsLicenceCaching, value))
                {
                    RaisePropertyChanged(() => SuportsLicenceCaching);
                } }
        }

        /// <summary>
        /// Uses the service status enum as a yes/no flag: Running means a licence is stored,
        /// Stopped means none, and Unknown means not loaded.
        /// </summary>
        ServiceStatusEnum _storesALicence = ServiceStatusEnum.Unknown;
        public ServiceStatusEnum StoresALicence
        {
            get { return _storesALicence; }
            set
            {
                if (Set<ServiceStatusEnum>(() => StoresALicence, ref _storesALicence, value))
                {
                    RaisePropertyChanged(() => StoresALicence);
                    RaisePropertyChanged(() => StoresALicencePrompt);
                }
            }
        }

        /// <summary>
        /// The disconnected text takes priority; otherwise only Running counts as stored, so
        /// Unknown and Stopped both show the not-stored text.
        /// </summary>
        public string StoresALicencePrompt
        {
            get
            {
                if (!IsDataServiceConnected)
                    return Resources.DataServiceManager_Disconnected;
                else
                {
                    return (StoresALicence == ServiceStatusEnum.Running
                        ? Resources.DataServiceManager_StoresALicence
                        : Resources.DataServiceManager_DoesntStoreALicence);
                }
            }
        }


        public string ClearLicenceText
        {
            get { return Resources.DataServiceManager_ClearLicence; }
        }

        /// <summary>
        /// Set in LoadLicenceCacheSettings; it is true only when the data service allows clearing
        /// and also holds a licence.
        /// </summary>
        private bool _canClearLicence;
        public bool CanClearLicence
        {
            get { return _canClearLicence; }
            set
            {
                if (Set<bool>(() => CanClearLicence, ref _canClearLicence, value))
                {
                    RaisePropertyChanged(() => CanClearLicence);
                }
            }
        }

        private RelayCommand _clearLicenceCommand;
        public RelayCommand ClearLicenceCommand
        {
            get
            {
                if(_clearLicenceCommand == null)
                {
                    _clearLicenceCommand = new RelayCommand(() =>
                    {
                        ClearLicence();
                    });
                }
                return _clearLicenceCommand;
            }
        }

        /// <summary>
        /// Asks for confirmation, then clears on a background task. The continuation reloads the
        /// licence settings whatever the outcome, so StoresALicence and CanClearLicence reflect the
        /// service even after a failed attempt, and then clears busy.
        /// </summary>
        private void ClearLicence()
        {
            if (IsServerValid && IsDataServiceConnected)
            {
                var mbr = MessageBox.Show("Are you sure you want to clear the stored licence?", "Clear Stored Licence", MessageBoxButton.YesNo, MessageBoxImage.Question);
                if(mbr == MessageBoxResult.Yes)
                {
                    ClearError();
                    SetBusy(true);
                    Task.Factory.StartNew<ServiceResultMessageEnum>(() =>
                    {
                        return _dataService.ClearLicence();
                    }).ContinueWith(t => DispatcherHelper.CheckBeginInvokeOnUI(() =>
                    {
                        if (t.Result != ServiceResultMessageEnum.Success)
                        {
                            CurrentError = "Attempt to clear the licence failed (" + EnumHelper.GetEnumDescription(t.Result) + ")";
                        }

                        LoadLicenceCacheSettings();
                        SetBusy(false);
                    }));
                }
            }
        }

        private bool _preventALicenceBeingStored;
        /// <summary>
        /// True means a retrieved licence must not be stored; it is loaded as the inverse of the
        /// data service's AllowsLicenceToBeStored.
        /// </summary>
        public bool PreventALicenceBeingStored
        {
            get { return _preventALicenceBeingStored; }
            set
            {
                if (Set<bool>(() => PreventALicenceBeingStored, ref _preventALicenceBeingStored, value))
                {
                    RaisePropertyChanged(() => PreventALicenceBeingStored);
                    RaisePropertyChanged(() => PreventALicenceBeingStoredPrompt);
                }
            }
        }

        public string PreventALicenceBeingStoredPrompt
        {
            get
            {
                if (!IsDataServiceConnected)
                    return Resources.DataServiceManager_Disconnected;
                else
                {
                    return Resources.DataServiceManager_PreventLicenceBeingCopied;
                }
            }
        }

        private RelayCommand _preventALicenceBeingStoredCommand;
        public RelayCommand PreventALicenceBeingStoredCommand
        {
            get
            {
                if (_preventALicenceBeingStoredCommand == null)
                {
                    _preventALicenceBeingStoredCommand = new RelayCommand(() =>
                    {
                        DoPreventALicenceBeingStored();
                    });
                }
                return _preventALicenceBeingStoredCommand;
            }
        }

        /// <summary>
        /// Toggle whether we can store a licecnse retreived from the license server.
        /// </summary>
        private void DoPreventALicenceBeingStored()
        {
            // Sends the inverse of the current flag because the service call takes an allow value:
            // PreventALicenceBeingStored true sends AllowLicenceToBeStored(false). The flag is
            // read when the task runs, so the value held at that moment is sent.
            if (IsServerValid && IsDataServiceConnected)
            {
                ClearError();
                SetBusy(true);

                Task.Factory.StartNew<ServiceResultMessageEnum>(() =>
                {
                    return _dataService.AllowLicenceToBeStored(!PreventALicenceBeingStored);
                }).ContinueWith(t => DispatcherHelper.CheckBeginInvokeOnUI(() =>
                {
                    if (t.Result != ServiceResultMessageEnum.Success)
                    {
                        CurrentError = "Attempt to change licence retreival setting failed (" + EnumHelper.GetEnumDescription(t.Result) + ")";
                    }
                    // On failure the local flag keeps its value; the notification only makes
                    // bindings read it again.
                    RaisePropertyChanged(() => PreventALicenceBeingStored);
                    SetBusy(false);
                }));
            }
        }

        private bool _dataServiceMajorVersionUpdateCapable;
        public bool DataServiceMajorVersionUpdateCapable
        {
            get { return _dataServiceMajorVersionUpdateCapable; }
            set { if(Set<bool>(() => DataServiceMajorVersionUpdateCapable, ref _dataServiceMajorVersionUpdateCapable, value))
                {
                    RaisePropertyChanged(() => DataServiceMajorVersionUpdateCapable);
                    RaisePropertyChanged(() => AllowDataServiceMajorVersionUpdate);
                    RaisePropertyChanged(() => DataServiceMajorVersionUpdatePrompt);
                } }
        }

        private bool _allowDataServiceMajorVersionUpdate;
        public bool AllowDataServiceMajorVersionUpdate
        {
            get { return _allowDataServiceMajorVersionUpdate; }
            set
            {
                if (Set<bool>(() => AllowDataServiceMajorVersionUpdate, ref _allowDataServiceMajorVersionUpdate, value))
                {
                    RaisePropertyChanged(() => AllowDataServiceMajorVersionUpdate);
                    RaisePropertyChanged(() => DataServiceMajorVersionUpdatePrompt);
                }
            }
        }

        RelayCommand _allowDataServiceMajorVersionUpdateCommand;
        public RelayCommand AllowDataServiceMajorVersionUpdateCommand
        {
            get {
                if(_allowDataServiceMajorVersionUpdateCommand == null)
                {
                    _allowDataServiceMajorVersionUpdateCommand = new RelayCommand(() =>
                    {
                        DoAllowDataServiceMajorVersionUpdate();
                    });
                }
                return _allowDataServiceMajorVersionUpdateCommand;
            }
        }

        /// <summary>
        /// Pushes the current AllowDataServiceMajorVersionUpdate value to the data service in the
        /// background. Without a non-blank server and a connected data service the command does
        /// nothing and busy is not set.
        /// </summary>
        private void DoAllowDataServiceMajorVersionUpdate()
        {
            if (IsServerValid && IsDataServiceConnected)
            {
                ClearError();
                SetBusy(true);

                Task.Factory.StartNew<ServiceResultMessageEnum>(() =>
                {
                    return _dataService.SetDataServiceMajorVersionUpdateEnabled(AllowDataServiceMajorVersionUpdate);
                }).ContinueWith(t => DispatcherHelper.CheckBeginInvokeOnUI(() =>
                {
                    if (t.Result != ServiceResultMessageEnum.Success)
                    {
                        CurrentError = "Attempt to change data service major version update setting failed (" + EnumHelper.GetEnumDescription(t.Result) + ")";
                    }
                    RaisePropertyChanged(() => AllowDataServiceMajorVersionUpdate);
                    SetBusy(false);
                }));
            }
        }

        public string DataServiceMajorVersionUpdatePrompt
        {
            get
            {
                // The disconnected text wins over the allow flag, so a stale true flag does not
                // show as allowed after a disconnect.
                if (!IsDataServiceConnected)
                    return Resources.DataServiceManager_Disconnected;
                else
                {
                    return (AllowDataServiceMajorVersionUpdate
                        ? Resources.DataServiceManager_DataServiceMajorVersionUpdateAllowed
                        : Resources.DataServiceManager_DataServiceMajorVersionUpdateNotAllowed);
                }
            }
        }

        /// <summary>
        /// Loads the three settings groups in order; &amp;&amp; stops at the first loader that
        /// returns false, and the combined result decides whether the view can be shown.
        /// </summary>
        public override void CheckViewCanBeShown(Action<bool> resultAction)
        {
            resultAction(LoadLicenceCacheSettings() && LoadMajorVersionUpdateSettings() && LoadAnalyticsSettings());
        }

        /// <summary>
        /// Queries the data service synchronously on the calling thread, and applies the defaults
        /// when the service is null or not connected. res starts as Success and is not reassigned
        /// here, so the method returns true on both paths unless a call throws.
        /// </summary>
        private bool LoadLicenceCacheSettings()
        {
            ServiceResultMessageEnum res = ServiceResultMessageEnum.Success;
            
            if (_dataService != null && _dataService.IsConnected)
            {
                if(res == ServiceResultMessageEnum.Success)
                {
                    SuportsLicenceCaching = _dataService.SuportsLicenceCaching();
                    StoresALicence = (_dataService.StoresALicence() ? ServiceStatusEnum.Running : ServiceStatusEnum.Stopped);
                    PreventALicenceBeingStored = !_dataService.AllowsLicenceToBeStored();
                    // Clearing is offered only when the service allows it and a licence is
                    // actually stored; StoresALicence is queried a second time for this.
                    CanClearLicence = _dataService.CanClearLicence() && _dataService.StoresALicence();

                }
                else
                {
                    DefaultLicenceCacheSettings();
                }
            }
            else
            {
                DefaultLicenceCacheSettings();
            }
            return (res == ServiceResultMessageEnum.Success);
        }

        /// <summary>
        /// The defaults describe a disconnected service: no caching support, an Unknown stored
        /// state, nothing prevented and nothing to clear.
        /// </summary>
        private void DefaultLicenceCacheSettings()
        {
            SuportsLicenceCaching = false;
            StoresALicence = ServiceStatusEnum.Unknown;
            PreventALicenceBeingStored = false;
            CanClearLicence = false;
        }

        /// <summary>
        /// Reads only the allow flag from the service; the capability flag is set false on the
        /// connected path just as on the default path.
        /// </summary>
        private bool LoadMajorVersionUpdateSettings()
        {
            ServiceResultMessageEnum res = ServiceResultMessageEnum.Success;

            if (_dataService != null && _dataService.IsConnected)
            {
                if (res == ServiceResultMessageEnum.Success)
                {
                    DataServiceMajorVersionUpdateCapable = false;
                    AllowDataServiceMajorVersionUpdate = _dataService.GetDataServiceMajorVersionUpdateEnabled();
                }
                else
                {
                    DefaultMajorVersionUpdateSettings();
                }
            }
            else
            {
                DefaultMajorVersionUpdateSettings();
            }
            return (res == ServiceResultMessageEnum.Success);
        }

        private void DefaultMajorVersionUpdateSettings()
        {
            DataServiceMajorVersionUpdateCapable = false;
            AllowDataServiceMajorVersionUpdate = false;
        }


        /// <summary>
        /// Used on disconnect and failed connect; LoadAnalyticsSettings resets the same two flags
        /// inline instead.
        /// </summary>
        private void DefaultAnalyticsSettings()
        {
            AnalyticsOptOutCapable = false;
            AnalyticsOptOut = false;
        }
        private bool _analyticsOptOutCapable;
        public bool AnalyticsOptOutCapable
        {
            get { return _analyticsOptOutCapable; }
            set
            {
                if (Set<bool>(() => AnalyticsOptOutCapable, ref _analyticsOptOutCapable, value))
                {
                    RaisePropertyChanged(() => AnalyticsOptOutCapable);
                }
            }
        }

        private bool _analyticsOptOut;
        public bool AnalyticsOptOut
        {
            get { return _analyticsOptOut; }
            set
            {
                if (Set<bool>(() => AnalyticsOptOut, ref _analyticsOptOut, value))
                {
                    RaisePropertyChanged(() => AnalyticsOptOut);
                }
            }
        }

        RelayCommand _analyticsOptOutCommand;
        public RelayCommand AnalyticsOptOutCommand
        {
            get
            {
                if (_analyticsOptOutCommand == null)
                {
                    _analyticsOptOutCommand = new RelayCommand(() =>
                    {
                        DoAnalyticsOptOutCommand();
                    });
                }
                return _analyticsOptOutCommand;
            }
        }

        private void DoAnalyticsOptOutCommand()
        {
            if (IsServerValid && IsDataServiceConnected)
            {
                ClearError();
                SetBusy(true);

                Task.Factory.StartNew<ServiceResultMessageEnum>(() =>
                {
                    // Sends the AnalyticsOptOut value held when the task runs; on failure the
                    // local value stays and is only notified again.
                    return _dataService.SetAnalyticsOptOut(AnalyticsOptOut);
                }).ContinueWith(t => DispatcherHelper.CheckBeginInvokeOnUI(() =>
                {
                    if (t.Result != ServiceResultMessageEnum.Success)
                    {
                        CurrentError = "Attempt to change data service analytics opt out setting failed (" + EnumHelper.GetEnumDescription(t.Result) + ")";
                    }
                    RaisePropertyChanged(() => AnalyticsOptOut);
                    SetBusy(false);
                }));
            }
        }

        /// <summary>
        /// Resets both analytics flags first, so a disconnected or non-capable service ends with
        /// opt-out false. The opt-out value is fetched only when the service reports the
        /// capability.
        /// </summary>
        private bool LoadAnalyticsSettings()
        {
            ServiceResultMessageEnum res = ServiceResultMessageEnum.Success;

            AnalyticsOptOut = false;
            AnalyticsOptOutCapable = false;

            if (_dataService != null && _dataService.IsConnected)
            {
                if (res == ServiceResultMessageEnum.Success)
                {
                    AnalyticsOptOutCapable = _dataService.GetAnalyticsOptOutCapable();
                    if (AnalyticsOptOutCapable)
                    {
                        AnalyticsOptOut = _dataService.GetAnalyticsOptOut();
                    }
                }
            }
            return (res == ServiceResultMessageEnum.Success);
        }



        #region Toggle Service

        /// <summary>
        /// Starting and Running show the stop caption; every other status, including Stopping,
        /// shows the start caption.
        /// </summary>
        public string ToggleButtonText
        {
            get
            {
                if (ServiceStatus == ServiceStatusEnum.Running || ServiceStatus == ServiceStatusEnum.Starting)
                {
                    return Resources.DataServiceManager_StopServiceCaption;
                }
                else
                {
                    return Resources.DataServiceManager_StartServiceCaption;
                }

            }
        }

        RelayCommand _startStopCommand;
        public RelayCommand StartStopCommand
        {
            get
            {
                if (_startStopCommand == null)
                {
                    _startStopCommand = new RelayCommand(() =>
                    {
                        ToggleServiceStatus();
                    });
                }
                return _startStopCommand;
            }
        }

        

        /// <summary>
        /// Running stops the service, Starting is ignored, and any other status starts it. Nothing
        /// happens without a non-blank server and a connected control service.
        /// </summary>
        private void ToggleServiceStatus()
        {
            if (IsServerValid && IsConnected)
            {
                if (ServiceStatus != ServiceStatusEnum.Running && ServiceStatus != ServiceStatusEnum.Starting)
                {
                    StartService();
                }
                else if (ServiceStatus == ServiceStatusEnum.Running)
                {
                    StopService();
                }
            }
        }

        private void StartService()
        {
            ClearError();
            ServiceStatus = ServiceStatusEnum.Starting;
            SetBusy(true);
            Task.Factory.StartNew<ServiceResultMessageEnum>(() =>
            {
                return _controlService.Start(GetReplacement(SelectedServer));
            }).ContinueWith(t => DispatcherHelper.CheckBeginInvokeOnUI(() =>
            {
                if (t.Result == ServiceResultMessageEnum.Success)
                    ServiceStatus = (ServiceStatusEnum)_controlService.GetServiceStatus();
                else {
                    ServiceStatus = ServiceStatusEnum.Unavailable;
                    CurrentError = "Attempt to start the service failed (" + EnumHelper.GetEnumDescription(t.Result) + ")";
                    
                }
                RaisePropertyChanged(() => ServiceStatus);
                RaisePropertyChanged(() => ServicePrompt);
                RaisePropertyChanged(() => ToggleButtonText);
                RaisePropertyChanged(() => CanStartStop);
            }));
        }

        /// <summary>
        /// Disconnects the data service inside the background task before asking the control
        /// service to shut down, then handles the result the same way as StartService, with busy
        /// left for the next poll to clear.
        /// </summary>
        private void StopService()
        {
            ClearError();
            ServiceStatus = ServiceStatusEnum.Stopping;
            SetBusy(true);
            Task.Factory.StartNew<ServiceResultMessageEnum>(() =>
            {
                if (_dataService.IsConnected)
                    _dataService.Disconnect();
                return _controlService.Shutdown(GetReplacement(SelectedServer));
            }).ContinueWith(t => DispatcherHelper.CheckBeginInvokeOnUI(() =>
            {
                if (t.Result == ServiceResultMessageEnum.Success)
                    ServiceStatus = (ServiceStatusEnum)_controlService.GetServiceStatus();
                else
                {
                    ServiceStatus = ServiceStatusEnum.Unavailable;
                    CurrentError = "Attempt to stop the service failed (" + EnumHelper.GetEnumDescription(t.Result) + ")";
                    
                }
                RaisePropertyChanged(() => ServiceStatus);
                RaisePropertyChanged(() => ServicePrompt);
                RaisePropertyChanged(() => ToggleButtonText);
                RaisePropertyChanged(() => CanStartStop);
            }));
        }

        #endregion

        private void ClearError()
        {
            CurrentError = string.Empty;
        }

        string _error = string.Empty;
        /// <summary>
        /// Empty means no error; each operation clears it at the start and sets a message on a
        /// non-success result.
        /// </summary>
        public string CurrentError
        {
            get { return _error; }
            set { Set(() => CurrentError, ref _error, value); }
        }

        /// <summary>
        /// CanStartStop depends on IsBusy, so it is notified again here.
        /// </summary>
        public void SetBusy(bool isBusy)
        {
            IsBusy = isBusy;
            RaisePropertyChanged(() => CanStartStop);
        }

        string _selectedServer = string.Empty;
        /// <summary>
        /// The getter queries the control service on every access, so the backing field only
        /// mirrors it and values set through _controlService elsewhere are seen. The setter
        /// forwards the value to the control service and notifies the properties that depend on the
        /// server.
        /// </summary>
        public string SelectedServer
        {
            get
            {
                _selectedServer = _controlService.GetSelectedServer();
                return _selectedServer;
            }
            set
            {
                Set(() => SelectedServer, ref _selectedServer, value);
                _controlService.SetSelectedServer(value);
                RaisePropertyChanged(() => CanStartStop);
                RaisePropertyChanged(() => CanConnect);
            }
        }


        /// <summary>
        /// A server counts as valid when it has at least one non-whitespace character.
        /// </summary>
        bool IsServerValid
        {
            get { return SelectedServer.Trim().Length > 0; }
        }

        /// <summary>
        /// Start/stop is offered only when the control service is connected, nothing is in progress
        /// and the status has settled at Running, Stopped or Unavailable; Starting, Stopping,
        /// Unknown and Disconnected disable it.
        /// </summary>
        public bool CanStartStop
        {
            get { return IsConnected && !IsBusy && (ServiceStatus == ServiceStatusEnum.Running || ServiceStatus == ServiceStatusEnum.Stopped || ServiceStatus == ServiceStatusEnum.Unavailable); }
        }

        bool _isConnected;
        /// <summary>
        /// A change switches AutoRefresh along with the connection, so polling starts when the
        /// control service connects and stops when it disconnects.
        /// </summary>
        public bool IsConnected
        {
            get { return _isConnected; }
            private set
            {
                if (Set(() => IsConnected, ref _isConnected, value))
                {
                    RaisePropertyChanged(() => CanStartStop);
                    RaisePropertyChanged(() => CanConnect);
                    AutoRefresh = value;
                }
            }
        }

        bool _isDataServiceConnected;
        /// <summary>
        /// The three prompts check this flag first, so they are notified on every change, together
        /// with CanClearLicence.
        /// </summary>
        public bool IsDataServiceConnected
        {
            get { return _isDataServiceConnected; }
            private set
            {
                if(Set(() => IsDataServiceConnected, ref _isDataServiceConnected, value))
                {
                    RaisePropertyChanged(() => IsDataServiceConnected);
                    RaisePropertyChanged(() => CanClearLicence);
                    RaisePropertyChanged(() => StoresALicencePrompt);
                    RaisePropertyChanged(() => PreventALicenceBeingStoredPrompt);
                    RaisePropertyChanged(() => DataServiceMajorVersionUpdatePrompt);
                }
            }
            
        }

        /// <summary>
        /// Closing proceeds only when not busy; while busy, closingAction is not called. The
        /// current status is stored in the control service as an int, and OnViewActivated later
        /// reads a status through _controlService.GetServiceStatus.
        /// </summary>
        public override void OnClosing(Action<bool> closingAction)
        {
            if (!IsBusy)
            {
                _controlService.SetServiceStatus((int)ServiceStatus);

                // _timer exists whenever AutoRefresh is true, because its setter creates the timer
                // on the first true.
                if(AutoRefresh)
                    _timer.IsEnabled = false;

                closingAction(true);
            }
        }

        /// <summary>
        /// Connect to the data service if it is running.
        /// </summary>
        protected override void OnViewActivated()
        {
            // Resynchronises the server, the last known status and the connection flag from the
            // control service on each activation. Setting IsConnected may switch AutoRefresh,
            // which creates or toggles the timer.
            SelectedServer = _controlService.GetSelectedServer();
            ServiceStatus = (ServiceStatusEnum)_controlService.GetServiceStatus();
            IsConnected = _controlService.IsControlServiceConnected();
            // An Unavailable status is shown as Unknown on activation, which also selects the
            // disconnected prompt.
            if (ServiceStatus == ServiceStatusEnum.Unavailable)
                ServiceStatus = ServiceStatusEnum.Unknown;

            // When the service is Running and a server is set, the data service is connected if it
            // is not connected or is connected to another server, using a case-sensitive
            // String.Equals. Otherwise a connected data service is disconnected and all three
            // settings groups are reset.
            if (ServiceStatus == ServiceStatusEnum.Running && !String.IsNullOrEmpty(SelectedServer))
            {
                //connect to the data service
                if (!_dataService.IsConnected || !_dataService.Server.Equals(SelectedServer))
                {
                    TryConnectDS();
                }
            }
            else
            {
                if (_dataService.IsConnected)
                {
                    _dataService.Disconnect();
                    DefaultLicenceCacheSettings();
                    DefaultMajorVersionUpdateSettings();
                    DefaultAnalyticsSettings();
                }
                IsDataServiceConnected = false;
            }
            // Re-enables the polling that OnClosing disabled.
            if (AutoRefresh)
                _timer.IsEnabled = true;
            
            base.OnViewActivated();
        }

        /// <summary>
        /// Connects in the background with the selected server and the version reported by the
        /// control service. IsFaulted is checked before Result because reading Result on a faulted
        /// task throws. On success the settings are loaded before IsDataServiceConnected is set, so
        /// the prompts it notifies read loaded values. On failure the error text gets the server
        /// and either the exception's base message or the result description, and defaults are
        /// applied.
        /// </summary>
        private void TryConnectDS()
        {
            Task.Factory.StartNew<ServiceResultMessageEnum>(() =>
            {
                IsBusy = true;
                return _dataService.Connect_Raw(SelectedServer, _controlService.GetServiceVersion());
            }).ContinueWith(t => DispatcherHelper.CheckBeginInvokeOnUI(() =>
            {
                if(!t.IsFaulted && t.Result == ServiceResultMessageEnum.Success)
                {
                    LoadLicenceCacheSettings();
                    LoadMajorVersionUpdateSettings();
                    LoadAnalyticsSettings();
                    IsDataServiceConnected = true;
                }
                else
                {
                    CurrentError = string.Format(Properties.Resources.ServerConnectFailed, SelectedServer, t.IsFaulted ? t.Exception.GetBaseException().Message : EnumHelper.GetEnumDescription(t.Result));
                    DefaultLicenceCacheSettings();
                    DefaultMajorVersionUpdateSettings();
                    DefaultAnalyticsSettings();
                    IsDataServiceConnected = false;
                }
                IsBusy = false;
            }));
        }

        /// <summary>
        /// Connect is offered only for a non-blank server while the control service is not
        /// connected and the status is anything but Disconnected.
        /// </summary>
        public bool CanConnect
        {
            get { return IsServerValid && !IsConnected && (ServiceStatus != ServiceStatusEnum.Disconnected); }
        }
    }
}
