/*
 * The backup module: its pages (overview, health logs, settings) and the view models and views
 * it registers when it starts.
 */
using BRARETEC.Backup.Properties;
using BRARETEC.Backup.View;
using BRARETEC.Backup.ViewModel;
using AccountsAdminService.Interfaces;
using BRARETEC.Module.Core;
using BRARETEC.Module.Core.Utils;
using Druid.MVVM.WPF4.Services;
using System;
using System.Collections.Generic;

namespace BRARETEC.Backup
{
    public class BackupModule : ModuleBase
    {
        public BackupModule(IViewModelLocator locator) : base(locator)
        {
        }

        public override string ID => "Backup";

        public override string Title => Resources.BackupModuleTitle;

        public override double ModuleWidth => double.Parse(Resources.DefaultModileWidth);

        public override double ModuleHeight => double.Parse(Resources.DefaultModuleHeight);

        public override double MinimumWidth => double.Parse(Resources.MinimumWidth);

        public override double MinimumHeight => double.Parse(Resources.MinimumHeight);

        public override IEnumerable<ViewMeta> ViewMetaData => new List<ViewMeta>
        {
            new ViewMeta { Title = Resources.View_OverviewTitle, HelpID = HelpID.OVERVIEW, WebHelpID = WebHelpID.OVERVIEW, ViewModelType = typeof(OverviewViewModel) },
            new ViewMeta { Title = Resources.View_CheckDataTitle, HelpID = HelpID.CHECKDATA, WebHelpID = WebHelpID.CHECKDATA, ViewModelType = typeof(CheckDataViewModel) },
            new ViewMeta { Title = Resources.View_ServerSettingsTitle, HelpID = HelpID.SETTINGS, WebHelpID = WebHelpID.SETTINGS, ViewModelType = typeof(SettingsViewModel) },
        };

        /// <summary>
        /// The pages read the data service, so it is connected here when it is not, as the Data
        /// Service page does: to the control service's selected server, else the /s: server, else
        /// this machine, with the control service's version.
        /// </summary>
        public override void OnActivated(INavigationService ns)
        {
            base.OnActivated(ns);
            var dataService = Locator.Resolve<IAccountsAdminClientDataService>();
            if (dataService.IsConnected)
                return;
            var controlService = Locator.Resolve<IAccountsAdminControlService>();
            string server = controlService.GetSelectedServer();
            if (string.IsNullOrEmpty(server))
                server = Locator.Resolve<CommandLineArguments>().Server;
            if (string.IsNullOrEmpty(server))
                server = Environment.MachineName;
            dataService.Connect_Raw(server, controlService.GetServiceVersion());
        }

        public override void RegisterViewModels(IViewModelLocator locator, INavigationService ns)
        {
            locator.Register<OverviewViewModel, OverviewView>();
            locator.Register<CheckDataViewModel, CheckDataView>();
            locator.Register<SettingsViewModel, SettingsView>();
            locator.Register<EmailAddressNotificationViewModel, EmailAddressNotificationWindowView>();
            locator.Register<EditBackupFolderViewModel, EditBackupFolderView>();
        }
    }
}
