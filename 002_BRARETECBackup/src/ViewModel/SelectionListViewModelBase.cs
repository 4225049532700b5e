/*
 * A paged list whose rows can be selected and deleted, filtered by date, with a retention
 * (deletion) option; the rows tell of their selection through the "IsSelected" message.
 */
using AccountsAdminDataService.Model;
using AccountsAdminService.Interfaces;
using BRARETEC.Module.Core.ViewModel;
using Druid.MVVM.WPF4.Services;
using Enums;
using GalaSoft.MvvmLight.Command;
using GalaSoft.MvvmLight.Messaging;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Input;

namespace BRARETEC.Backup.ViewModel
{
    public abstract class SelectionListViewModelBase<T> : SimpleListViewModel<T> where T : ModelItemBase
    {
        protected IAccountsAdminClientDataService _dataService;
        protected IDialogService _dialogService;
        private readonly HashSet<uint> _selectedIds = new HashSet<uint>();
        private DateFilterEnum? _dateFilter = DateFilterEnum.AllTime;
        private RelayCommand _deleteCommand;

        public SelectionListViewModelBase(INavigationService ns, IAccountsAdminClientDataService ds, IDialogService dialogService)
            : base(ns, ds)
        {
            _dataService = ds;
            _dialogService = dialogService;
            Messenger.Default.Register<NotificationMessage>(this, m =>
            {
                if (m.Notification == "IsSelected" && m.Sender is T item)
                {
                    if (item.IsSelected) _selectedIds.Add(item.Id); else _selectedIds.Remove(item.Id);
                }
            });
        }

        public List<EnumInfo<DeletionEnum>> DeletionOptions { get; } =
            Enum.GetValues(typeof(DeletionEnum)).Cast<DeletionEnum>().Select(d => new EnumInfo<DeletionEnum>(d)).ToList();

        public virtual EnumInfo<DeletionEnum> SelectedDeletionOption { get; set; }

        public List<EnumInfo<DateFilterEnum>> DateFilterOptions { get; } =
            Enum.GetValues(typeof(DateFilterEnum)).Cast<DateFilterEnum>().Select(d => new EnumInfo<DateFilterEnum>(d)).ToList();

        /// <summary>
        /// A new date filter reloads the list, which applies it through InitialiseFilter.
        /// </summary>
        public DateFilterEnum? DateFilter
        {
            get { return _dateFilter; }
            set
            {
                if (Set(() => DateFilter, ref _dateFilter, value))
                    Refresh();
            }
        }

        protected virtual string DeleteConfirmationFormat => string.Empty;

        protected virtual string DeleteNowConfirmationFormat => string.Empty;

        public ICommand DeleteCommand => _deleteCommand ?? (_deleteCommand = new RelayCommand(DeleteSelectionsNow));

        /// <summary>
        /// After a Yes to the confirmation, the selected rows are deleted by the data service and
        /// the list is reloaded.
        /// </summary>
        protected virtual void DeleteSelectionsNow()
        {
            if (_selectedIds.Count == 0)
                return;

            var text = string.Format(DeleteNowConfirmationFormat, "selected", $"Delete the {_selectedIds.Count} {TypeDescription}");
            var args = new MessageArgs(MessageTypeEnum.Warning, Properties.Resources.Confirmation_Caption, text, MessageBoxButton.YesNo);
            _dialogService.ShowMessage(View, args);
            if (args.Result != MessageResultEnum.Yes)
                return;

            _dataService.DeleteItems<T>(_selectedIds.ToList(), true);
            _selectedIds.Clear();
            Refresh();
        }
    }
}
