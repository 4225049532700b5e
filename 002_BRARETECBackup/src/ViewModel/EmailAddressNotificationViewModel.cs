using AccountsAdminDataService.Model;
using AccountsAdminService.Interfaces;
using BRARETEC.Backup.Properties;
using BRARETEC.Module.Core.ViewModel;
using Druid.DataVirtualization;
using Druid.MVVM.WPF4.Services;
using Druid.MVVM.WPF4.ViewModel;
using GalaSoft.MvvmLight.CommandWpf;
using GalaSoft.MvvmLight.Messaging;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Windows;
using System.Windows.Input;

namespace BRARETEC.Backup.ViewModel
{
    /// <summary>
    /// The ViewModel backing the Email Address Notification List
    /// </summary>
    internal class EmailAddressNotificationViewModel : SelectionListViewModelBase<EmailNotificationItem>
    {
        #region Fields

        private int _totalCount;

        private SynchronizationContext _context;

        private IViewModelLocator _locator;

        private string _emailNotificationToAdd;
        private bool _isSaving;

        private RelayCommand _addCommand;
        private RelayCommand _okCommand;
        private RelayCommand _cancelCommand;

        #endregion



        #region Ctor

        /// <summary>
        /// DI Constructor
        /// </summary>
        /// <param name="ns">INavigationService (Resolved by Container injection)</param>
        /// <param name="ds">IAccountsAdminClientDataService (Resolved by Container injection)</param>
        /// <param name="dialogService">IDialogService (Resolved by Container injection)</param>
        /// <param name="locator">IViewModelLocator (Resolved by Container injection)</param>
        public EmailAddressNotificationViewModel(INavigationService ns, IAccountsAdminClientDataService ds, IDialogService dialogService, IViewModelLocator locator)
            : base(ns, ds, dialogService)
        {
            this.ColumnInfo.Add(new ColumnInfo { Title = Resources.Settings_OneDrive_EmailAddressColumnName, PropertyName = "EmailAddress", IsDefaultSort = true, CanSort = true });

            // Captured on the constructing (UI) thread so DoSave can post completion back to it;
            // it is null if constructed off a synchronisation context, and the Post would then
            // fail.
            _context = SynchronizationContext.Current;
            _locator = locator;
        }


        #endregion




        #region Base Class Overrides

        /// <summary>
        /// Create the collection bindable to the UI
        /// </summary>
        /// <param name="provider"></param>
        /// <param name="pageSize"></param>
        /// <param name="timeout"></param>
        /// <returns></returns>
        protected override VirtualizingCollection<EmailNotificationItem> CreateCollection(IItemsProvider<EmailNotificationItem> provider, int pageSize = 50, int timeout = 3000)
        {
            // The fetched total is passed as the page size, so the whole list loads as a single
            // page. _totalCount is also reused for new ids and the empty check.
            _totalCount = _dataService.GetFetchCount<EmailNotificationItem>(null);

            return base.CreateCollection(provider, _totalCount, timeout);
        }



        /// <summary>
        /// Post-Process the page
        /// </summary>
        /// <param name="obj"></param>
        protected override void ProcessPageAfterPopulate(DataPage<EmailNotificationItem> obj)
        {
            base.ProcessPageAfterPopulate(obj);
        }



        /// <summary>
        /// Override the base LoadSort
        /// </summary>
        /// <returns>Sort Order as string</returns>
        public override string LoadSort()
        {
            return Properties.Settings.Default.EmailNotificationSort;
        }



        /// <summary>
        /// Override the base SaveSort
        /// </summary>
        /// <param name="sortString">Sort Order as string</param>
        public override void SaveSort(string sortString)
        {
            Properties.Settings.Default.EmailNotificationSort = sortString;
            Properties.Settings.Default.Save();
        }

        #endregion

        #region Bindable Properties

        /// <summary>
        /// Bindable property
        /// The width of the buttons in the email address UI
        /// </summary>
        public static double EmailNotificationButtonWidth
        {
            get
            {
                // Parsed with the current culture; a resource value such as "80.5" will not parse
                // under a comma-decimal culture.
                return double.Parse(Resources.Settings_EmailNotification_ButtonWidth);
            }
        }


        /// <summary>
        /// Bindable property.
        /// The width of the text box in the email address UI
        /// </summary>
        public static double EmailNotificationBoxWidth
        {
            get
            {
                return double.Parse(Resources.Settings_EmailNotification_BoxWidth);
            }
        }


        /// <summary>
        /// Bindable Property.
        /// The Email notification to add during the 'add' operation
        /// </summary>
        public string EmailNotificationToAdd
        {
            get
            {
                return _emailNotificationToAdd;
            }
            set
            {
                // Set already raises PropertyChanged on change, so the second raise repeats the
                // notification.
                if (Set(() => EmailNotificationToAdd, ref _emailNotificationToAdd, value))
                {
                    RaisePropertyChanged(() => EmailNotificationToAdd);
                }
            }
        }


        /// <summary>
        /// Can the Email notification be added (is there something in the text box)
        /// </summary>
        /// <returns></returns>
        private bool CanAdd()
        {
            return !string.IsNullOrEmpty(EmailNotificationToAdd);
        }




        /// <summary>
        /// Bindable Property
        /// Is the interface saving or not
        /// </summary>
        public bool IsSaving
        {
            get
            {
                return _isSaving;
            }
            private set
            {
                if (Set(() => IsSaving, ref _isSaving, value))
                {
                    RaisePropertyChanged(() => IsSaving);
                }
            }
        }




        /// <summary>
        /// Set by adds and deletes and cleared by cancel, so OK only saves when the list changed.
        /// </summary>
        private bool IsDirty
        {
            get; set;
        }

        #endregion





        #region Base Class Overrides

        /// <summary>
        /// Override the DeleteSelectionsNow so we can sort out the Dirty flag
        /// </summary>
        protected override void DeleteSelectionsNow()
        {
            IsDirty = true;

            base.DeleteSelectionsNow();
        }
        #endregion



        #region Commands


        /// <summary>
        /// Bindable ICommand to initiate the add command
        /// </summary>
        public ICommand AddCommand
        {
            get
            {
                if (_addCommand == null)
                {
                    _addCommand = new RelayCommand(() => 
                    {
                        // Invalid addresses get a message and are never cached.
                        if (HelperUtils.IsValidEmail(EmailNotificationToAdd))
                        {
                            // Id is count + 1 from when the collection was last created; adding
                            // twice before a refresh can repeat an id. A false result is treated
                            // as the address already being in the list.
                            if (_dataService.AddCachedItem(new EmailNotificationItem { EmailAddress = EmailNotificationToAdd, Id = Convert.ToUInt32(_totalCount + 1) }) == true)
                            {
                                // After a successful add the list refreshes, the dirty flag is
                                // set, and the text box is cleared.
                                Refresh();

                                IsDirty = true;

                                ResetUI();

                                return;
                            }

                            string msg2 = string.Format(Resources.Settings_EmailNotification_EmailAlreadyInListErrorText, EmailNotificationToAdd);
                            _dialogService.ShowMessage(this.View, new MessageArgs(MessageTypeEnum.Info, Resources.Settings_EmailNotification_ErrorHeader, msg2, MessageBoxButton.OK));

                            return;
                        }

                        var messageArgs = new MessageArgs(MessageTypeEnum.Info, Resources.Settings_EmailNotification_ErrorHeader, Resources.Settings_EmailNotification_InvalidEmailText, MessageBoxButton.OK);

                        _dialogService.ShowMessage(this.View, messageArgs);

                    }, () => CanAdd());
                }

                return _addCommand;
            }
        }



        

        
        // Behaviour after the save operation has finished (or not)
        private void OnFinishedSave(ServiceResultMessageEnum res)
        {
            // If OK
            if (res == ServiceResultMessageEnum.Success)
            {
                // Hide the window
                CancelCommand.Execute(null);
            }
        }


        /// <summary>
        /// Bindable ICommand to initiate the OK command
        /// </summary>
        public ICommand OKCommand
        {
            get
            {
                if (_okCommand == null)
                {
                    _okCommand = new RelayCommand(() => 
                    {
                        // With an empty list the user must confirm; Cancel leaves the dialog open
                        // and saves nothing.
                        if (_totalCount == 0)
                        {
                            string txt = Resources.Settings_EmailNotification_NoEmailsAdded;

                            MessageArgs args = new MessageArgs(MessageTypeEnum.Info, Resources.Settings_EmailNotification_ErrorHeader, txt, MessageBoxButton.OKCancel);

                            _dialogService.ShowMessage(this.View, args);

                            // Reading args.Result here assumes ShowMessage blocks until the user
                            // answers.
                            if (args.Result == MessageResultEnum.OK)
                            {
                                // Save
                                DoSave();
                            }

                            return;
                        }

                        // With no changes OK just closes without contacting the service.
                        if (IsDirty)
                        {
                            // Save
                            DoSave();

                            return;
                        }

                        CancelCommand.Execute(null);

                    });
                }

                return _okCommand;
            }
        }




        // Perform a save, in the threadpool, and on complete resume back on the UI thread
        private void DoSave()
        {
            ThreadPool.QueueUserWorkItem((o) =>
            {
                // Save the cached items first of all
                ServiceResultMessageEnum res;

                // Set from the worker thread, so the change notification is raised off the UI
                // thread.
                IsSaving = true;

                // The list will now actually be pushed to the service
                _dataService.FlushCachedItems<EmailNotificationItem>(out res);

                // Posting back puts the settings update and the close on the UI thread.
                _context.Post((s) => 
                {
                    var sett = _locator.Resolve<SettingsViewModel>();

                    if (sett != null)
                    {
                        // An empty list turns notifications off before the flag is saved.
                        if (_totalCount == 0)
                        {
                            sett.EmailNotificationEnabled = false;
                        }

                        sett.SaveIsEmailNotificationsEnabledFlag();
                    }

                    IsSaving = false;

                    // Runs after IsSaving is cleared, and closes the window only on Success; on
                    // failure the window stays open.
                    OnFinishedSave(res);

                }, null);
            });
        }




        /// <summary>
        /// Bindable ICommand to execute the cancel command (undo all changes)
        /// </summary>
        public ICommand CancelCommand
        {
            get
            {
                if (_cancelCommand == null)
                {
                    _cancelCommand = new RelayCommand(() => 
                    {
                        // Clears the dirty flag and text box and sends a close message; cached
                        // adds or deletes are not rolled back here.
                        IsDirty = false;

                        ResetUI();

                        Messenger.Default.Send(new NotificationMessage(this, Resources.Settings_EmailNotificationCloseWindowMessage));
                    });
                }

                return _cancelCommand;
            }
        }




        private void ResetUI()
        {
            EmailNotificationToAdd = "";
        }

        #endregion

        #region SelectionListViewModelBase Overrides

        /// <summary>
        /// Override the localised text for the remove operation
        /// </summary>
        protected override string DeleteNowConfirmationFormat
        {
            get
            {
                return Resources.Settings_EmailNotification_RemoveEmailsText;
            }
        }
        #endregion
    }
}
