// Stand-in for the accounts data service client library: maps teldaLix's answers and records to
// the console's result enum and model items.
using AccountsAdminDataService.Model;
using AccountsAdminService.Interfaces;
using System;
using System.Globalization;
using teldaLix;

namespace AccountsAdminService
{
    internal static class Results
    {
        private static readonly string[] BackupStateTexts =
        {
            "No check data result", "Check data not run", "Check data found errors",
            "Check data found warnings", "Check data found comments", "Check data found no problems"
        };
        private static readonly StatusEnum[] BackupStates =
        {
            StatusEnum.Unknown, StatusEnum.InfoOnly, StatusEnum.Error, StatusEnum.Warning, StatusEnum.InfoOnly, StatusEnum.OK
        };

        // The two enums share their names.
        public static ServiceResultMessageEnum From(ServiceCallResult result)
        {
            return (ServiceResultMessageEnum)Enum.Parse(typeof(ServiceResultMessageEnum), result.ToString());
        }

        public static DateTime ToTime(string time)
        {
            DateTime.TryParse(time, CultureInfo.InvariantCulture, DateTimeStyles.None, out var value);
            return value;
        }

        public static StatusInfo ToStatus(BackupState state)
        {
            return new StatusInfo { Status = BackupStates[(int)state], Tooltip = BackupStateTexts[(int)state] };
        }

        public static StatusInfo ToStatus(uint errors, uint warnings, uint comments)
        {
            if (errors > 0) return new StatusInfo { Status = StatusEnum.Error, Tooltip = BackupStateTexts[2] };
            if (warnings > 0) return new StatusInfo { Status = StatusEnum.Warning, Tooltip = BackupStateTexts[3] };
            if (comments > 0) return new StatusInfo { Status = StatusEnum.InfoOnly, Tooltip = BackupStateTexts[4] };
            return new StatusInfo { Status = StatusEnum.OK, Tooltip = BackupStateTexts[5] };
        }

        public static BackupItem ToBackupItem(Backup backup)
        {
            return new BackupItem { Id = backup.Id, CompanyName = backup.CompanyName, BackupPath = backup.BackupPath, Time = ToTime(backup.Time), FileSize = backup.SizeBytes, Status = ToStatus(backup.BackupStatus) };
        }

        public static CheckDataItem ToCheckDataItem(CheckDataResult result)
        {
            return new CheckDataItem { Id = result.Id, CompanyName = result.CompanyName, Time = ToTime(result.Time), Errors = (int)result.Errors, Warnings = (int)result.Warnings, Comments = (int)result.Comments, Status = ToStatus(result.Errors, result.Warnings, result.Comments) };
        }

        public static UserItem ToUserItem(User user)
        {
            return new UserItem { Id = user.Id, UserName = user.UserName, Client = user.Client, CompanyName = user.CompanyName, LoginTime = ToTime(user.LoginTime) };
        }

        public static CompanyItem ToCompanyItem(Company company)
        {
            return new CompanyItem { Id = company.Id, CompanyName = company.CompanyName, Path = company.Path, IsSelected = company.BackupEnabled };
        }
    }
}
