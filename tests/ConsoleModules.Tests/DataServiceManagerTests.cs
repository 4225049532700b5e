/*
 * Drives the data service manager's view models and module against the shared Data and Control
 * clients, on a dedicated scheduler thread that plays the UI thread. Work is handed to that thread
 * through OnUi, which blocks until the action ends. Drain or a bounded SpinWait then lets the
 * queued follow-up work finish before anything is asserted. Private members such as CanSave and
 * OnViewActivated are reached by reflection. Settings.Default.LastServer and the control service's
 * selected server, status and connection flag are process-wide state carried from one test to the
 * next.
 */
using AccountsAdminService.Interfaces;
using BRARETEC.DataServiceManager;
using BRARETEC.DataServiceManager.Properties;
using BRARETEC.DataServiceManager.ViewModel;
using BRARETEC.Module.Core;
using BRARETEC.Module.Core.Utils;
using Druid.MVVM.WPF4.Services;
using Druid.MVVM.WPF4.ViewModel;
using GalaSoft.MvvmLight.Threading;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Xunit;
using static ConsoleModules.Tests.BackupTests;

namespace ConsoleModules.Tests
{
    // The data service manager's server, version and proxy rules and the module lifecycle. A
    // thread stands for the UI thread: commands run there, so their tasks and continuations do too
    // (Mono's Dispatcher cannot be posted to from other threads).
    public class DataServiceManagerTests
    {
        /// <summary>
        /// A single-threaded scheduler: one background thread runs queued tasks in the order they
        /// were queued. Everything sent to it therefore sees the same thread and the
        /// DispatcherHelper bound to it.
        /// </summary>
        class UiThread : TaskScheduler
        {
            private readonly BlockingCollection<Task> _tasks = new BlockingCollection<Task>();

            public UiThread()
            {
                var ready = new ManualResetEventSlim();
                // DispatcherHelper.Initialize runs on the new thread, so it captures that thread's
                // dispatcher. The loop then blocks on the collection, because nothing ever
                // completes it, and the background flag keeps it from holding the process open.
                new Thread(() => { DispatcherHelper.Initialize(); ready.Set(); foreach (var t in _tasks.GetConsumingEnumerable()) TryExecuteTask(t); }) { IsBackground = true }.Start();
                // The constructor returns only once DispatcherHelper is set up on that thread.
                ready.Wait();
            }

            protected override void QueueTask(Task task) => _tasks.Add(task);
            /// <summary>
            /// Refusing inline execution keeps every task on the scheduler thread, even when the
            /// caller waits on it. Otherwise Wait could run the task on the test thread.
            /// </summary>
            protected override bool TryExecuteTaskInline(Task task, bool taskWasPreviouslyQueued) => false;
            protected override IEnumerable<Task> GetScheduledTasks() => _tasks;
        }

        /// <summary>
        /// One UI thread for the whole class, created when the class is first used.
        /// </summary>
        static readonly UiThread Ui = new UiThread();

        /// <summary>
        /// Blocks the test thread until the action has run on the UI thread. An exception thrown
        /// there comes back from Wait wrapped in an AggregateException.
        /// </summary>
        static void OnUi(Action action) => Task.Factory.StartNew(action, CancellationToken.None, TaskCreationOptions.None, Ui).Wait();

        /// <summary>
        /// Builds command line arguments from the given switches, e.g. Args("/s:localhost"), with
        /// an empty second list.
        /// </summary>
        static CommandLineArguments Args(params string[] args) => new CommandLineArguments(args, new string[0]);

        [Fact]
        public void ServerAndVersion_CommandLineServerWinsOverTheSavedOne_AndIsSavedOnConnect()
        {
            // LastServer is a persisted setting, so it is set here rather than assumed. The first
            // view model has no /s: switch and takes the saved value.
            Settings.Default.LastServer = "saved";
            Assert.Equal("saved", new ServerAndVersionViewModel(null, null, Data, Control, Args()).SelectedServer);

            var vm = new ServerAndVersionViewModel(null, null, Data, Control, Args("/s:localhost"));
            Assert.Equal("localhost", vm.SelectedServer);
            // With /s:localhost the versions offered are 21 to 28, and the highest, 28, is
            // preselected.
            Assert.Equal(Enumerable.Range(21, 8), vm.AvailableServiceVersions);
            Assert.Equal(28, vm.SelectedServiceVersion);

            // Connecting continues as queued work, so the test polls for up to five seconds until
            // the server has been saved and the view model is no longer busy.
            OnUi(() => vm.ConnectCommand.Execute(null));
            Assert.True(SpinWait.SpinUntil(() => Settings.Default.LastServer == "localhost" && !vm.IsBusy, 5000));
            Assert.True(vm.IsConnected);
            Assert.Equal(28, Control.GetServiceVersion());
        }

        [Fact]
        public void ServerAndVersion_StatusPollWhileNotConnected_LeavesThePageFree()
        {
            // With the control service marked disconnected, the status poll returns without
            // leaving IsBusy set.
            Control.SetControlServiceConnected(false);
            var vm = new ServerAndVersionViewModel(null, null, Data, Control, Args("/s:localhost"));

            vm.GetServiceStatus();
            Assert.False(vm.IsBusy);
        }

        [Fact]
        public void ServerAndVersion_CreatedWhileTheControlServiceIsConnected_ReconnectsIt()
        {
            Control.SetSelectedServer("localhost");
            // Connected before the view model exists, so the constructor running on the UI thread
            // is what has to bring the view model's connection up.
            Assert.Equal(ServiceResultMessageEnum.Success, Control.Connect("localhost", 28, "DataServiceManager"));
            ServerAndVersionViewModel vm = null;

            OnUi(() => vm = new ServerAndVersionViewModel(null, null, Data, Control, Args("/s:localhost")));
            Assert.True(SpinWait.SpinUntil(() => vm.IsConnected && !vm.IsBusy, 5000));
            // Stops the periodic refresh on the UI thread, then marks the control service
            // disconnected for the tests that follow.
            OnUi(() => vm.AutoRefresh = false);
            Control.SetControlServiceConnected(false);
        }

        static List<string> ValidationErrors(ProxySettingsViewModel vm)
        {
            var args = new object[1];
            // CanSave is private and returns the error list through its out parameter. Reflection
            // writes that out value back into args[0].
            typeof(ProxySettingsViewModel).GetMethod("CanSave", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(vm, args);
            return (List<string>)args[0];
        }

        /// <summary>
        /// OnViewActivated is not public, so it is looked up by name on the runtime type and
        /// invoked on the UI thread.
        /// </summary>
        static void Activate(ViewModelBase vm) => OnUi(() => vm.GetType().GetMethod("OnViewActivated", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(vm, null));

        // Runs what the UI thread has queued, then what that queued in turn (a task's continuation).
        static void Drain()
        {
            // The scheduler runs tasks in order, so this first empty task runs after everything
            // already queued and the second one runs after anything those tasks queued.
            OnUi(() => { });
            OnUi(() => { });
        }

        [Fact]
        public void DataService_StopThenStart_ReconnectsTheDataServiceAtThePoll()
        {
            Control.SetSelectedServer("localhost");
            Assert.Equal(ServiceResultMessageEnum.Success, Control.Connect("localhost", 28, "DataServiceManager"));
            // Control reports Running, so the first StartStop below stops the service and the
            // second starts it again.
            Control.SetServiceStatus((int)ServiceStatusEnum.Running);
            Connected();
            var vm = new DataServiceManagerViewModel(null, null, Data, Control, Args());
            Activate(vm);

            // Each pass toggles the service, lets that work finish, polls the status and lets the
            // poll finish. It then checks the status the view model reached: Stopped on the first
            // pass, Running on the second.
            foreach (var settled in new[] { ServiceStatusEnum.Stopped, ServiceStatusEnum.Running })
            {
                OnUi(() => vm.StartStopCommand.Execute(null));
                Drain();
                OnUi(() => vm.GetServiceStatus());
                Drain();
                Assert.Equal(settled, vm.ServiceStatus);
            }
            // After the restart the data service client reconnects during a later poll, so the
            // test waits up to five seconds for it.
            Assert.True(SpinWait.SpinUntil(() => Data.IsConnected && vm.IsDataServiceConnected && !vm.IsBusy, 5000));
        }

        [Fact]
        public void Proxy_EnteredWithTheDataServiceConnected_AppliesOnlyAnAbsoluteHttpAddress()
        {
            Control.SetSelectedServer("localhost");
            Control.SetServiceStatus((int)ServiceStatusEnum.Running);
            var vm = new ProxySettingsViewModel(null, null, Data, Control);
            // Before the data service is connected, the only validation error is
            // ServerNotConnected.
            Assert.Equal(new[] { Resources.ServerNotConnected }, ValidationErrors(vm));

            Connected();
            Activate(vm);
            Assert.True(vm.IsDataServiceConnected);

            vm.UseProxy = true;
            Assert.True(vm.CanApplySettings);
            // An empty address, one without a scheme and one with a non-HTTP scheme each give the
            // single InvalidProxyError. The https address with a port below gives none.
            foreach (var address in new[] { "", "proxy.example:8080", "ftp://proxy.example" })
            {
                vm.ProxyAddress = address;
                Assert.Equal(new[] { Resources.InvalidProxyError }, ValidationErrors(vm));
            }
            vm.ProxyAddress = "https://proxy.example:8080";
            Assert.Empty(ValidationErrors(vm));

            // Save writes through the data service, and loading the proxy settings again returns
            // both the address and the UseProxy flag.
            Assert.True(vm.Save());
            var result = ServiceResultMessageEnum.AnError;
            Assert.Equal("https://proxy.example:8080", Data.LoadProxySettings(ref result).Address);
            Assert.True(Data.LoadProxySettings(ref result).UseProxy);
        }

        /// <summary>
        /// Records the last view model shown and ignores the rest of the request.
        /// </summary>
        class Navigation : INavigationService
        {
            public IViewModel Shown;
            public void ShowViewModel(IViewModel viewModel, object args, bool inShell, bool modal) => Shown = viewModel;
        }

        [Fact]
        public void Module_ShowsItsFirstView_ThroughItsLifecycle()
        {
            var module = new DataServiceManagerModule(null);
            var ns = new Navigation();
            // The first entry of the module's view metadata is the server and version page.
            var first = module.ViewMetaData.First();
            Assert.Equal(typeof(ServerAndVersionViewModel), first.ViewModelType);

            module.OnStarted();
            module.OnActivated(ns);
            // ShowView is handed a proxy settings view model together with the first view's
            // metadata, and the navigation service receives that exact instance.
            var vm = new ProxySettingsViewModel(ns, null, Data, Control);
            Assert.True(module.ShowView(ns, first, vm));
            Assert.Same(vm, ns.Shown);
            Assert.Equal((ModuleStateEnum.Activated, first), (module.ModuleState, module.ActiveView));

            // Deactivating with a CancelEventArgs that nothing cancels moves the module to
            // Deactivated. Closing and closed then leave it Closed and no longer started.
            module.OnDeactivating(new CancelEventArgs());
            Assert.Equal(ModuleStateEnum.Deactivated, module.ModuleState);
            module.OnClosing(new CancelEventArgs());
            module.OnClosed();
            Assert.Equal((ModuleStateEnum.Closed, false), (module.ModuleState, module.IsStarted));
        }
    }
}
