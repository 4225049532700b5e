/*
 * Holds backup and cleanup options: two backup switches, schedule strings, per-content enable
 * flags, age limits and disk settings.
 */
using System.Collections.Generic;

namespace AccountsAdminDataService.Model
{
    public class Settings : ModelItemBase
    {

        /// <summary>
        /// Only the first three options go through the inherited Set helper; the rest are
        /// auto-properties that bypass it.
        /// </summary>
        private bool _isDailyBackupEnabled;
        private bool _isRegularBackupEnabled;
        private string _backupServerName;

        public bool IsDailyBackupEnabled
        {
            get { return _isDailyBackupEnabled; }
            set { Set(() => IsDailyBackupEnabled, ref _isDailyBackupEnabled, value); }
        }

        public bool IsRegularBackupEnabled
        {
            get { return _isRegularBackupEnabled; }
            set { Set(() => IsRegularBackupEnabled, ref _isRegularBackupEnabled, value); }
        }

        public string BackupServerName
        {
            get { return _backupServerName; }
            set { Set(() => BackupServerName, ref _backupServerName, value); }
        }

        /// <summary>
        /// Stored as text exactly as given, with no parsing or validation here.
        /// </summary>
        public string DailyBackupAt { get; set; }
        public int BackupInterval { get; set; }

        public bool AccountsDataEnabled { get; set; }
        public bool ReportsEnabled { get; set; }
        public bool LayoutsEnabled { get; set; }
        public bool AttachmentsEnabled { get; set; }
        public bool ImagesEnabled { get; set; }
        public bool ArchivesEnabled { get; set; }
        public bool TmailDatabaseEnabled { get; set; }
        public bool HmrcSubmissionsEnabled { get; set; }

        /// <summary>
        /// Unsigned, so the age limit can't be negative; zero is accepted as is.
        /// </summary>
        public uint DeleteBackupsOlderThanDays { get; set; }

        public uint DeleteCheckDataOlderThanDays { get; set; }
        public string RegularBackupStartingAt { get; set; }
        public uint DiskSpaceLimit { get; set; }

        public string BackupDrive { get; set; }
        /// <summary>
        /// Null until assigned.
        /// </summary>
        public IEnumerable<string> AvailableServerDrives { get; set; }
        public bool IsUnderDiskSpaceLimit { get; set; }


    }
}
