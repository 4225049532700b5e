/*
 * Runs a paged, selectable list of check-data records on top of SelectionListViewModelBase. The
 * constructor registers the sortable columns. Initialise loads the settings object from the data
 * service and finds the deletion option whose day count matches the stored retention value.
 * Changing SelectedDeletionOption writes the new value back into that same settings object and
 * saves it. The sort string is kept in application settings. After each page is populated, the
 * status template selector taken from the view's resources is assigned again so that bindings
 * refresh.
 */
using BRARETEC.Backup.Utils;
using AccountsAdminService.Interfaces;
using BRARETEC.Module.Core.ViewModel;
using Druid.DataVirtualization;
using Druid.MVVM.WPF4.Events;
using Druid.MVVM.WPF4.Helpers;
using Druid.MVVM.WPF4.Services;
using Druid.MVVM.WPF4.View;
using Druid.MVVM.WPF4.ViewModel;
using Enums;
using System;
using System.Linq;
using System.Windows;

namespace BRARETEC.Backup.ViewModel
{
    public class CheckDataViewModel : SelectionListViewModelBase<AccountsAdminDataService.Model.CheckDataItem>
    {
        private AccountsAdminDataService.Model.Settings _settings;
        private EnumInfo<DeletionEnum> _selectedDeletionOption;

        public CheckDataViewModel(INavigationService ns,
            IAccountsAdminClientDataService ds,
            IDialogService dialogService) : base(ns, ds, dialogService)
        {
            // Company sorts ascending and uses Time as its secondary sort.
            ColumnInfo.Add(new BRARETEC.Module.Core.ViewModel.ColumnInfo { Title = BRARETEC.Backup.Properties.Resources.CheckDataView_CompanyHeader, PropertyName = "CompanyName", CanSort = true, SortDirection = System.ComponentModel.ListSortDirection.Ascending, SecondarySort="Time" });
            ColumnInfo.Add(new BRARETEC.Module.Core.ViewModel.ColumnInfo { Title = BRARETEC.Backup.Properties.Resources.CheckDataView_VersionHeader, PropertyName = "DataVersion", CanSort = true });
            // Time is the default sort, newest first, and maps to the DateAndTime database column,
            // the same column the date filter uses.
            ColumnInfo.Add(new BRARETEC.Module.Core.ViewModel.ColumnInfo { Title = BRARETEC.Backup.Properties.Resources.CheckDataView_DateHeader, PropertyName = "Time", CanSort = true, IsDefaultSort = true, SortDirection = System.ComponentModel.ListSortDirection.Descending, DatabaseColumnName = "DateAndTime" });
            ColumnInfo.Add(new BRARETEC.Module.Core.ViewModel.ColumnInfo { Title = BRARETEC.Backup.Properties.Resources.CheckDataView_ErrorsHeader, PropertyName = "Errors", CanSort = true });
            ColumnInfo.Add(new BRARETEC.Module.Core.ViewModel.ColumnInfo { Title = BRARETEC.Backup.Properties.Resources.CheckDataView_WarningsHeader, PropertyName = "Warnings", CanSort = true });
            ColumnInfo.Add(new BRARETEC.Module.Core.ViewModel.ColumnInfo { Title = BRARETEC.Backup.Properties.Resources.CheckDataView_CommentsHeader, PropertyName = "Comments", CanSort = true });
            ColumnInfo.Add(new BRARETEC.Module.Core.ViewModel.ColumnInfo { Title = BRARETEC.Backup.Properties.Resources.CheckDataView_SplitCountHeader, PropertyName = "SplitCount", CanSort = true });
            ColumnInfo.Add(new BRARETEC.Module.Core.ViewModel.ColumnInfo { Title = BRARETEC.Backup.Properties.Resources.CheckDataView_StatusHeader, PropertyName = "Status", CanSort = true });
        }

        public override void Initialise<A>(IView view, A args)
        {
            base.Initialise(view, args);

            AccountsAdminService.Interfaces.ServiceResultMessageEnum resultEnum;
            _settings = _dataService.LoadSettings(out resultEnum);
            // Compares each option's enum value, cast to uint, with the saved day count. If no
            // option matches, the field stays null and the getter falls back to Never.
            _selectedDeletionOption = DeletionOptions.Where<EnumInfo<DeletionEnum>>(d => (uint)d.Value == _settings.DeleteCheckDataOlderThanDays).FirstOrDefault();
        }



        protected override void InitialiseFilter(VirtualizingCollection<AccountsAdminDataService.Model.CheckDataItem> collection)
        {
            base.InitialiseFilter(collection);

            // Adds a date restriction on DateAndTime, based on the current DateFilter value, after
            // the base filter has been set up.
            FilterSetter.SetDateFilter<AccountsAdminDataService.Model.CheckDataItem>((DateFilterEnum)DateFilter, collection, "DateAndTime");
        }

        public override EnumInfo<DeletionEnum> SelectedDeletionOption
        {
            get
            {
                // Covers a missing or unmatched saved value, so the getter never returns null
                // while a Never option exists.
                if (_selectedDeletionOption == null)
                {
                    _selectedDeletionOption = DeletionOptions.Where(b => b.Value == DeletionEnum.Never).First();
                }

                return _selectedDeletionOption;
            }
            set
            {
                // Settings are changed and saved only when Set returns true. The result code from
                // the save is not examined.
                if (Set(()=>SelectedDeletionOption, ref _selectedDeletionOption, value))
                {
                    // Stores the enum's numeric value as the day count, which is the reverse of
                    // the lookup in Initialise.
                    _settings.DeleteCheckDataOlderThanDays = (uint)value.Value;

                    AccountsAdminService.Interfaces.ServiceResultMessageEnum resultEnum;
                    _dataService.SaveSettings(_settings, out resultEnum);
                }
            }
        }

        protected override string DeleteConfirmationFormat => Properties.Resources.CheckData_DeleteMessageFormat;

        protected override string DeleteNowConfirmationFormat => BRARETEC.Backup.Properties.Resources.DeleteCheckDataNowMessageFormat;

        /// <summary>
        /// Returns the sort string that SaveSort last stored in the user settings.
        /// </summary>
        public override string LoadSort()
        {
            return Properties.Settings.Default.CheckDataSort;
        }

        public override void SaveSort(string sortString)
        {
            Properties.Settings.Default.CheckDataSort = sortString;
            // Writes the settings to storage immediately, so the sort survives a restart.
            Properties.Settings.Default.Save();
        }

        protected override string TypeDescription => Properties.Resources.CheckDataTypeDescription;

        /// <summary>
        /// OnViewLoaded fills this field directly and bypasses the property setter, so no change
        /// notification is raised at that point.
        /// </summary>
        private BRARETEC.Backup.Utils.StatusToIconTemplateSelector _statusTemplateSelector;
        

        public StatusToIconTemplateSelector StatusTemplateSelector
        {
            get
            {
                return _statusTemplateSelector;
            }
            private set 
            {
                Set(()=>StatusTemplateSelector, ref _statusTemplateSelector, value);
            }
        }

        protected override void ProcessPageAfterPopulate(DataPage<AccountsAdminDataService.Model.CheckDataItem> obj)
        {
            base.ProcessPageAfterPopulate(obj);

             // Setting the property to null and then back to the same selector gives Set two
             // differing values. This raises two change notifications, so controls bound to the
             // selector pick the templates again for the newly loaded rows.
             StatusToIconTemplateSelector selector = StatusTemplateSelector;
            StatusTemplateSelector = null;
            StatusTemplateSelector = selector;
        }

        protected override void OnViewLoaded(ViewLoadedEventArgs e)
        {
            base.OnViewLoaded(e);

            _statusTemplateSelector = null;
            // The 'as' cast leaves the field null if the resource is missing or has a different
            // type. The resource is looked up on the view, so this must run after the view has
            // loaded.
            _statusTemplateSelector = ((FrameworkElement)this.View).Resources["StatusToSmallIconTemplateSelector"] as StatusToIconTemplateSelector;
        }
    }
}
