/*
 * Wires the console together at start-up. Every service is built once and registered in the
 * SimpleIoc default container, so view models resolved later share the same data service, control
 * service, locator and navigation service. Each module is started, then its views become menu
 * items that all route through ShowView, the only place the active module changes. Closing and
 * Closed on the shell are passed on to every module, and the first view is navigated only after
 * the shell is shown.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using AccountsAdminService;
using AccountsAdminService.Interfaces;
using BRARETEC.Backup;
using BRARETEC.DataServiceManager;
using BRARETEC.Module.Core;
using BRARETEC.Module.Core.Utils;
using Druid.MVVM.WPF4.Services;
using Druid.MVVM.WPF4.ViewModel;
using GalaSoft.MvvmLight.Ioc;
using GalaSoft.MvvmLight.Threading;
using ManagementConsole.View;

namespace ManagementConsole
{
    /// <summary>
    /// Starts the console: reads /s:server and /m:module, creates the data service client, the
    /// control service, the navigation and dialog services and the shell, starts the modules (one
    /// menu each, one item per view) and shows the chosen module's first view, else the first
    /// module's.
    /// </summary>
    public partial class App : Application
    {
        /// <summary>
        /// Filled once in OnStartup. Index 0 is the fallback start module, so the list must not be
        /// empty.
        /// </summary>
        private List<ModuleBase> _modules;
        /// <summary>
        /// Null until the first ShowView. It is compared by reference to decide whether a click
        /// switches modules or only changes the view.
        /// </summary>
        private ModuleBase _activeModule;
        private INavigationService _navigationService;
        private ShellView _shell;

        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);
            DispatcherHelper.Initialize();

            var arguments = new CommandLineArguments(e.Args, new string[0]);
            var dataService = new AccountsAdminClientDataService();
            var controlService = new AccountsAdminControlService();
            var locator = new ViewModelLocator();
            _shell = new ShellView();
            // The navigation service needs the shell as its host and the locator to build views,
            // so both exist before it.
            _navigationService = new NavigationService(_shell, locator);

            // Each lambda returns an instance already built, so every later GetInstance gets that
            // same object, while the DialogService is built on its first resolve.
            SimpleIoc.Default.Register(() => arguments);
            SimpleIoc.Default.Register<IAccountsAdminClientDataService>(() => dataService);
            SimpleIoc.Default.Register<IAccountsAdminControlService>(() => controlService);
            SimpleIoc.Default.Register<IViewModelLocator>(() => locator);
            // This registers under the field's declared type, INavigationService.
            SimpleIoc.Default.Register(() => _navigationService);
            SimpleIoc.Default.Register<IDialogService>(() => new DialogService());

            // This order sets the menu order and the fallback start module.
            _modules = new List<ModuleBase> { new DataServiceManagerModule(locator), new BackupModule(locator) };
            foreach (var module in _modules)
            {
                module.OnStarting(locator, _navigationService);
                module.OnStarted();
                var moduleItem = new MenuItem { Header = module.Title };
                foreach (var view in module.ViewMetaData)
                {
                    var viewItem = new MenuItem { Header = view.Title };
                    // Each foreach iteration has its own variables, so each item opens its own
                    // module and view.
                    viewItem.Click += (s, a) => ShowView(module, view);
                    moduleItem.Items.Add(viewItem);
                }
                _shell.menu.Items.Add(moduleItem);
            }
            // Every module gets the same CancelEventArgs, so any one setting Cancel keeps the
            // shell open, and later modules are still called.
            _shell.Closing += (s, a) => _modules.ForEach(m => m.OnClosing(a));
            _shell.Closed += (s, a) => _modules.ForEach(m => m.OnClosed());

            // For example, /m:backup matches ID "Backup" ignoring case, while an absent or unknown
            // /m: falls back to DataServiceManagerModule. First() needs the module to list at
            // least one view.
            var first = _modules.FirstOrDefault(m => string.Equals(m.ID, arguments.Module, StringComparison.OrdinalIgnoreCase)) ?? _modules[0];
            MainWindow = _shell;
            _shell.Show();
            ShowView(first, first.ViewMetaData.First());
        }

        /// <summary>
        /// Switching module deactivates the active one first; it may refuse, keeping its view.
        /// </summary>
        private void ShowView(ModuleBase module, ViewMeta view)
        {
            // For the same module, only the view changes: there is no deactivation and no
            // resizing.
            if (module != _activeModule)
            {
                if (_activeModule != null)
                {
                    var cancel = new CancelEventArgs();
                    _activeModule.OnDeactivating(cancel);
                    // A refusal returns before _activeModule changes, so the old module stays
                    // active and the requested view is not shown.
                    if (cancel.Cancel)
                        return;
                    _activeModule.OnDeactivated();
                }
                _activeModule = module;
                _shell.Title = module.Title;
                _shell.MinWidth = module.MinimumWidth;
                _shell.MinHeight = module.MinimumHeight;
                // Sizes of 0 or less keep the window's current size, but the minimums always
                // apply.
                if (module.ModuleWidth > 0) _shell.Width = module.ModuleWidth;
                if (module.ModuleHeight > 0) _shell.Height = module.ModuleHeight;
                module.OnActivated(_navigationService);
            }
            // The view model comes from the container by the metadata's type, so the module's
            // RegisterViewModels must have registered it.
            module.ShowView(_navigationService, view, (IViewModel)SimpleIoc.Default.GetInstance(view.ViewModelType));
        }
    }
}
