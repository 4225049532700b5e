/*
 * The backup settings page: the e-mail notification switch and the ways into the e-mail address
 * list and the backup folder editor.
 */
using AccountsAdminService.Interfaces;
using BRARETEC.Backup.ArgumentWrappers;
using Druid.MVVM.WPF4.Services;
using Druid.MVVM.WPF4.ViewModel;
using GalaSoft.MvvmLight.Command;
using GalaSoft.MvvmLight.Messaging;
using System.Windows;
using System.Windows.Input;

namespace BRARETEC.Backup.ViewModel
{
    /// <summary>
    /// The notification flag is read from the data service on each activation and is written back
    /// only when SaveEmailNotificationFlagCommand runs.
    /// </summary>
    public class SettingsViewModel : ViewModelBase
    {
        private IAccountsAdminClientDataService _dataService;
        private IViewModelLocator _locator;
        private bool _emailNotificationEnabled;
        /// <summary>
        /// One instance is reused by every opening of the editor, so it keeps its earlier
        /// MainBackupLocation when a later settings load fails.
        /// </summary>
        private BackupLocationArgs _backupLocationArgs = new BackupLocationArgs();
        private RelayCommand _saveEmailNotificationFlagCommand;
        private RelayCommand _editEmailNotificationsCommand;
        private RelayCommand _editBackupFolderCommand;

        public SettingsViewModel(INavigationService ns, IAccountsAdminClientDataService ds, IViewModelLocator locator)
            : base(ns)
        {
            _dataService = ds;
            _locator = locator;

            // The e-mail list asks for its window to be closed with this message.
            Messenger.Default.Register<NotificationMessage>(this, m =>
            {
                // Any sender whose View is a Window is closed. A sender that is not an IViewModel,
                // or whose view is not a window, is ignored.
                if (m.Notification == Properties.Resources.Settings_EmailNotificationCloseWindowMessage)
                    ((m.Sender as IViewModel)?.View as Window)?.Close();
            });
        }

        public bool EmailNotificationEnabled
        {
            get { return _emailNotificationEnabled; }
            // Setting the flag only raises the change, and saving needs the command.
            set { Set(() => EmailNotificationEnabled, ref _emailNotificationEnabled, value); }
        }

        public void SaveIsEmailNotificationsEnabledFlag()
        {
            _dataService.SetEmailNotificationsEnabled(EmailNotificationEnabled);
        }

        public ICommand SaveEmailNotificationFlagCommand => _saveEmailNotificationFlagCommand ?? (_saveEmailNotificationFlagCommand = new RelayCommand(SaveIsEmailNotificationsEnabledFlag));

        protected override void OnViewActivated()
        {
            // This reloads on every activation, so a toggle left unsaved is discarded on returning
            // to the page.
            EmailNotificationEnabled = _dataService.GetEmailNotificationsEnabled();
            base.OnViewActivated();
        }

        /// <summary>
        /// A new resolve from the locator on each run, with no argument passed.
        /// </summary>
        public ICommand EditEmailNotificationsCommand => _editEmailNotificationsCommand ?? (_editEmailNotificationsCommand = new RelayCommand(() =>
            NavigationService.ShowViewModel(_locator.Resolve<EmailAddressNotificationViewModel>(), null, false, true)));

        /// <summary>
        /// The editor starts from the server's backup drive and the sub folder last saved.
        /// </summary>
        public ICommand EditBackupFolderCommand => _editBackupFolderCommand ?? (_editBackupFolderCommand = new RelayCommand(() =>
        {
            ServiceResultMessageEnum result;
            var settings = _dataService.LoadSettings(out result);
            // On any result other than Success the loaded settings are ignored, and the editor
            // opens with the location the args already held.
            if (result == ServiceResultMessageEnum.Success)
                _backupLocationArgs.MainBackupLocation = settings.BackupDrive;
            NavigationService.ShowViewModel(_locator.Resolve<EditBackupFolderViewModel>(), _backupLocationArgs, false, true);
        }));
    }
}
