/*
 * Model record for one backup, holding its status, time, company name, backup path and file size.
 * Each setter goes through the inherited Set helper with a lambda naming the property.
 * CheckDataItem, by contrast, assigns its fields directly.
 */
using System;

namespace AccountsAdminDataService.Model
{
    public class BackupItem : ModelItemBase
    {
        private StatusInfo _statusInfo;
        public StatusInfo Status
        {
            get { return (_statusInfo); }
            // Status is a reference, so it stays null until a StatusInfo is assigned.
            set { Set(() => Status, ref _statusInfo, value); }
        }

        private DateTime _time;
        public DateTime Time
        {
            get { return _time; }
            set { Set(() => this.Time, ref _time, value); }
        }

        private string _companyName;
        public string CompanyName
        {
            get { return _companyName; }
            set { Set(()=>CompanyName, ref _companyName, value); }
        }

        private string _backupPath;
        public string BackupPath
        {
            get { return _backupPath; }
            set { Set(()=>BackupPath, ref _backupPath, value); }
        }

        private Int64 _fileSize;
        public Int64 FileSize
        {
            get { return _fileSize; }
            set { Set(()=>FileSize, ref _fileSize, value); }
        }
    }
}
