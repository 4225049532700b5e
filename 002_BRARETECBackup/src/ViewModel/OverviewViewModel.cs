/*
 * Backs a paged list of company overview items and keeps its sort order in user settings. Each
 * refresh reloads the backup settings through the data service and turns them into an optional
 * disk space warning text, which also drives a show/hide flag. Once the view has loaded, a status
 * icon template selector is read from its resources and exposed for binding.
 */
using AccountsAdminDataService.Model;
using AccountsAdminService.Interfaces;
using BRARETEC.Backup.Properties;
using BRARETEC.Backup.Utils;
using BRARETEC.Backup.View;
using BRARETEC.Module.Core.ViewModel;
using Druid.DataVirtualization;
using Druid.Interfaces;
using Druid.MVVM.WPF4.Services;
using Druid.MVVM.WPF4.ViewModel;
using System.Linq.Expressions;
using System.Windows;

namespace BRARETEC.Backup.ViewModel
{
    public class OverviewViewModel : SimpleListViewModel<CompanyOverviewItem>
    {
        private IAccountsAdminClientDataService _dataService;
        /// <summary>
        /// Null until a settings load succeeds; the empty string means no warning is shown.
        /// </summary>
        private string _diskSpaceWarning;
        private StatusToIconTemplateSelector _statusTemplateSelector;

        public OverviewViewModel(INavigationService ns, IAccountsAdminClientDataService ds): base(ns, ds)
        {
            _dataService = ds;
        }

        public override void SaveSort(string sortString)
        {
            Properties.Settings.Default.OverviewSort = sortString;
        }

        public override string LoadSort()
        {
            return Properties.Settings.Default.OverviewSort;
        }

        public override void Refresh()
        {
            base.Refresh();
            ServiceResultMessageEnum result;
            var settings = _dataService.LoadSettings(out result);
            // On any other result the previous warning text is left unchanged.
            if (result == ServiceResultMessageEnum.Success)
            {
                // The warning appears only when the limit flag is set and at least one of the two
                // backup modes is on.
                if (settings.IsUnderDiskSpaceLimit &&
                    (settings.IsDailyBackupEnabled || settings.IsRegularBackupEnabled))
                {
                    DiskSpaceWarning = string.Format(Properties.Resources.DiskSpaceWarningFormat, settings.DiskSpaceLimit);
                }
                else
                {
                    DiskSpaceWarning = string.Empty;
                }
            }
        }

        public string DiskSpaceWarning
        {
            get { return _diskSpaceWarning; }
            private set
            {
                // ShowDiskSpaceWarning is re-announced only when Set reports that the text
                // actually changed.
                if (Set(() => DiskSpaceWarning, ref _diskSpaceWarning, value))
                {
                    RaisePropertyChanged(() => ShowDiskSpaceWarning);
                }
            }
        }

        public bool ShowDiskSpaceWarning
        {
            get { return !string.IsNullOrEmpty(_diskSpaceWarning); }
        }

        protected override void ProcessPageAfterPopulate(DataPage<CompanyOverviewItem> obj)
        {
            base.ProcessPageAfterPopulate(obj);
            // Re-raised after each populated page so bindings read the selector again, since it
            // stays null until the view has loaded.
            RaisePropertyChanged(() => StatusToIconTemplateSelector);
        }

        protected override void OnViewLoaded(ViewLoadedEventArgs e)
        {
            base.OnViewLoaded(e);
            // With 'as', the selector becomes null if the resource is missing or of another type.
            _statusTemplateSelector = ((OverviewView)View).Resources["StatusToIconTemplateSelector"] as StatusToIconTemplateSelector;
        }

        public StatusToIconTemplateSelector StatusToIconTemplateSelector
        {
            get { return _statusTemplateSelector; }
        }
    }
}
