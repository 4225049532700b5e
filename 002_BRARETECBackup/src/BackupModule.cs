/*
 * The backup module: its pages (overview, health logs, settings) and the view models and views
 * it registers when it starts.
 */
using BRARETEC.Backup.Properties;
using BRARETEC.Backup.View;
using BRARETEC.Backup.ViewModel;
using BRARETEC.Module.Core;
using Druid.MVVM.WPF4.Services;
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
