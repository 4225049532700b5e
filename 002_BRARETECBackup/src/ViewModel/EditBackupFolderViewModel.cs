using BRARETEC.Backup.ArgumentWrappers;
using AccountsAdminDataService.Model;
using Druid.MVVM.WPF4.Services;
using Druid.MVVM.WPF4.ViewModel;
using AccountsAdminService.Interfaces;
using System.Windows.Input;
using GalaSoft.MvvmLight.Command;
using BRARETEC.Backup.Properties;
using Druid.MVVM.WPF4.View;
using System.Windows;
using System.IO;

namespace BRARETEC.Backup.ViewModel
{
    /// <summary>
    /// The ViewModel backing the Edit Backup Folder popup
    /// </summary>
    internal class EditBackupFolderViewModel : ViewModelBase
    {
        #region Fields

        private BackupLocationArgs _backupLocationArgs;

        private IDialogService _dialogService;
        private IAccountsAdminClientDataService _dataService;

        private string _mainBackupLocation;
        private string _backupLocationSubFolder;

        private RelayCommand _saveCommand;

        private RelayCommand _cancelCommand;

        #endregion




        #region Ctor / Intialise

        /// <summary>
        /// DI Constructor
        /// </summary>
        /// <param name="dialogService">IDialogService (Resolved by Container injection)</param>
        /// <param name="dataService">IAccountsAdminClientDataService (Resolved by Container injection)</param>
        public EditBackupFolderViewModel(IDialogService dialogService, IAccountsAdminClientDataService dataService)
            : base()
        {
            _dataService = dataService;
            _dialogService = dialogService;
        }



        /// <summary>
        /// Initialiser
        /// </summary>
        /// <typeparam name="A">Generic Initiliaser Arguments type</typeparam>
        /// <param name="view">Passed in View type instances to associate this WPF4 Framework ViewModel instance with</param>
        /// <param name="args">Passed in Arguments that can be used to initilaisa the ViewModel upon construction</param>
        public override void Initialise<A>(IView view, A args)
        {
            //First assign the View property
            base.Initialise(view, args);

            // The cast yields null for any other argument type, and then nothing is copied, so
            // both properties stay null until typed into.
            _backupLocationArgs = args as BackupLocationArgs;

            // The main location must be non-empty; a missing sub folder is left empty for the
            // user to type in.
            if (_backupLocationArgs != null &&
                !string.IsNullOrEmpty(_backupLocationArgs.MainBackupLocation))
            {
                MainBackupLocation = _backupLocationArgs.MainBackupLocation;
                BackupLocationSubFolder = _backupLocationArgs.BackupLocationSubFolder;
                // Normalise to exactly one trailing separator, e.g. "D:\Backups\\" becomes
                // "D:\Backups\" and "D:\Backups" also becomes "D:\Backups\".
                MainBackupLocation = MainBackupLocation.TrimEnd(Path.DirectorySeparatorChar);
                MainBackupLocation = $"{MainBackupLocation}{Path.DirectorySeparatorChar}";
                // Only leading separators are dropped, so "\Daily" becomes "Daily"; trailing or
                // embedded separators are kept as typed.
                BackupLocationSubFolder = BackupLocationSubFolder?.TrimStart(Path.DirectorySeparatorChar);
            }
        }

        #endregion




        #region Public Properties


        /// <summary>
        /// Bindable property
        /// The Main Backup location sent down, and normalised
        /// </summary>
        public string MainBackupLocation
        {
            get { return _mainBackupLocation; }
            set { Set(() => MainBackupLocation, ref _mainBackupLocation, value); }
        }        

        
        /// <summary>
        /// Bindable property
        /// The sub folder part of the path that will be typed in
        /// </summary>
        public string BackupLocationSubFolder
        {
            get { return _backupLocationSubFolder; }
            set { Set(() => BackupLocationSubFolder, ref _backupLocationSubFolder, value); }
        }

        

        /// <summary>
        /// Bindable command to raise a Save of Backup Location
        /// </summary>
        public ICommand SaveCommand
        {
            get
            {
                if (_saveCommand == null)
                {
                    _saveCommand = new RelayCommand(() => { Save(); } );
                }

                return _saveCommand;
            }
        }

        #endregion

        #region Private Methods

        // Attempt to save the Backup Location, and only close the window if it is saved successfully
        private void Save()
        {
            // An empty result is reported as ERROR_INVALID_NAME below instead of being sent to the
            // data service.
            string fullPath = HelperUtils.CombinePaths(MainBackupLocation, BackupLocationSubFolder);

            if (!string.IsNullOrEmpty(fullPath))
            {
                // The data service returns a Win32 error code rather than throwing; anything other
                // than NO_ERROR keeps the dialog open.
                int callResult = _dataService.CreateBackupLocation(fullPath);

                if (callResult == (int)Win32ErrorCodes.NO_ERROR)
                {
                    // Only the sub folder is written back into the shared args object, so the
                    // caller reads the new value from the same instance it passed in. This relies
                    // on Initialise having received BackupLocationArgs.
                    _backupLocationArgs.BackupLocationSubFolder = BackupLocationSubFolder;

                    // Closing goes through CancelCommand so both Save and Cancel share one close
                    // path.
                    CancelCommand.Execute(null);
                }
                else
                {
                    ShowErrorMessageOnCode(callResult);
                }
            }
            else
            {
                ShowErrorMessageOnCode((int)Win32ErrorCodes.ERROR_INVALID_NAME);
            }
        }

        #endregion





        #region Command Funcs

        /// <summary>
        /// Bindable command to cancel/close the window
        /// </summary>
        public ICommand CancelCommand
        {
            get
            {
                if (_cancelCommand == null)
                {
                    _cancelCommand = new RelayCommand(() => { CloseWindow(); });
                }

                return _cancelCommand;
            }
        }

        #endregion



        #region Private Methods

        /// <summary>
        /// Display the correct message depending on the value used as an input parameter to the method
        /// based on MSDN Win32 Error codes
        /// </summary>
        /// <param name="errCode"></param>
        private void ShowErrorMessageOnCode(int errCode)
        {
            // Codes not named in the enum still cast and fall through to the unknown error
            // message.
            Win32ErrorCodes err = (Win32ErrorCodes)errCode;

            string header = Resources.BackupModuleTitle;

            switch (err)
            {
                case Win32ErrorCodes.ERROR_PATH_NOT_FOUND:
                    _dialogService.ShowMessage(this.View, new MessageArgs(MessageTypeEnum.Warning, header, Resources.Backup_EditFolder_PathNotFound, MessageBoxButton.OK));
                    break;
                case Win32ErrorCodes.ERROR_BAD_PATHNAME:
                    _dialogService.ShowMessage(this.View, new MessageArgs(MessageTypeEnum.Warning, header, Resources.Backup_EditFolder_BadPath, MessageBoxButton.OK));
                    break;
                case Win32ErrorCodes.ERROR_FILENAME_EXCED_RANGE:
                    _dialogService.ShowMessage(this.View, new MessageArgs(MessageTypeEnum.Warning, header, Resources.Backup_EditFolder_PathTooLong, MessageBoxButton.OK));
                    break;
                case Win32ErrorCodes.ERROR_INVALID_NAME:
                    _dialogService.ShowMessage(this.View, new MessageArgs(MessageTypeEnum.Warning, header, Resources.Backup_EditFolder_InvalidPathName, MessageBoxButton.OK));
                    break;
                // ERROR_DIRECTORY shares the invalid name text with ERROR_INVALID_NAME.
                case Win32ErrorCodes.ERROR_DIRECTORY:
                    _dialogService.ShowMessage(this.View, new MessageArgs(MessageTypeEnum.Warning, header, Resources.Backup_EditFolder_InvalidPathName, MessageBoxButton.OK));
                    break;
                case Win32ErrorCodes.ERROR_ACCESS_DENIED:
                    _dialogService.ShowMessage(this.View, new MessageArgs(MessageTypeEnum.Warning, header, Resources.Backup_EditFolder_AccessDenied, MessageBoxButton.OK));
                    break;
                default:
                    _dialogService.ShowMessage(this.View, new MessageArgs(MessageTypeEnum.Warning, header, Resources.Backup_EditFolder_UnknownError, MessageBoxButton.OK));
                    break;
            }
        }

        // Request that the View and ViewModel are closed
        private void CloseWindow()
        {
            // The close callback is empty, so nothing runs after the window closes.
            this.OnRequestClose((closed) => { });
        }

        #endregion

    }
}
