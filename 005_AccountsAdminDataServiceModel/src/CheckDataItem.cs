/*
 * Model record for one data check, holding status, time, company name and counts of errors,
 * warnings and comments. Unlike BackupItem, every setter stores the value straight into its field
 * without calling the inherited Set helper.
 */
using System;

namespace AccountsAdminDataService.Model
{
    public class CheckDataItem : ModelItemBase
    {
        /// <summary>
        /// Null until assigned; a new StatusInfo reports Unknown because that is the enum's first
        /// member.
        /// </summary>
        private StatusInfo _status;
        public StatusInfo Status
        {
            get { return _status; }
            set { _status = value; }
        }

        private DateTime _time;
        public DateTime Time
        {
            get { return _time; }
            set { _time = value; }
        }

        private string _companyName;
        public string CompanyName
        {
            get { return _companyName; }
            set { _companyName = value; }
        }

        private int _errors;
        public int Errors
        {
            get { return _errors; }
            set { _errors = value; }
        }

        private int _warnings;
        public int Warnings
        {
            get { return _warnings; }
            set { _warnings = value; }
        }

        private int _comments;
        public int Comments
        {
            get { return _comments; }
            set { _comments = value; }
        }


    }
}
