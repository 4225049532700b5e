// Stand-in for the accounts data service client library's data service client. What the data
// service answers through teldaLix's AdminClient (connection, paged lists, counts, deletes,
// settings, backup file types, drives, proxy) goes through it; what teldaLix has no call for
// (licence caching flags, analytics opt-out, major-version updates, the e-mail notification list,
// making a backup folder) is kept here as the service would keep it, for the life of the process.
using AccountsAdminDataService.Model;
using AccountsAdminService.Interfaces;
using Druid.DataVirtualization;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using teldaLix;

namespace AccountsAdminService
{
    public class AccountsAdminClientDataService : IAccountsAdminClientDataService
    {
        private const string APP_NAME = "ManagementConsole";

        // The data service's own state.
        private static bool _allowsLicenceToBeStored = true;
        private static bool _storesALicence;
        private static bool _analyticsOptOut;
        private static bool _majorVersionUpdateEnabled;
        private static bool _emailNotificationsEnabled;
        private static readonly List<string> _emailNotifications = new List<string>();

        private readonly AdminClient _client = new AdminClient();
        private string _server = string.Empty;
        private List<EmailNotificationItem> _cachedEmails;

        public bool IsConnected => _client.IsConnected();

        public string Server => _server;

        public ServiceResultMessageEnum Connect_Raw(string server, int version)
        {
            var result = Results.From(_client.Connect_Raw(server, APP_NAME));
            if (result == ServiceResultMessageEnum.Success)
                _server = server;
            return result;
        }

        public void Disconnect()
        {
            _client.Disconnect();
        }

        #region Settings

        public AccountsAdminDataService.Model.Settings LoadSettings(out ServiceResultMessageEnum result)
        {
            var settings = new teldaLix.Settings();
            var types = new BackupFileTypes();
            var drives = new List<string>();
            result = Results.From(_client.GetSettings(ref settings));
            if (result == ServiceResultMessageEnum.Success)
                result = Results.From(_client.GetBackupTypeSettings(ref types));
            if (result == ServiceResultMessageEnum.Success)
                result = Results.From(_client.GetServerFixedDrives(ref drives));
            if (result != ServiceResultMessageEnum.Success)
                return null;
            return new AccountsAdminDataService.Model.Settings
            {
                BackupServerName = _server,
                IsDailyBackupEnabled = settings.DailyBackupEnabled,
                DailyBackupAt = settings.DailyBackupTime,
                IsRegularBackupEnabled = settings.RegularBackupEnabled,
                BackupInterval = (int)settings.RegularBackupIntervalHours,
                RegularBackupStartingAt = settings.RegularBackupStartingAt,
                DeleteBackupsOlderThanDays = settings.DeleteBackupsOlderThanDays,
                DeleteCheckDataOlderThanDays = settings.DeleteCheckDataOlderThanDays,
                // Drives are named as the server lists them, e.g. "C:".
                BackupDrive = settings.BackupDrive + ":",
                DiskSpaceLimit = settings.SpaceLimitGB,
                IsUnderDiskSpaceLimit = settings.LimitReached,
                AvailableServerDrives = drives,
                AccountsDataEnabled = types.AccountsDataEnabled,
                ReportsEnabled = types.ReportsEnabled,
                LayoutsEnabled = types.LayoutsEnabled,
                AttachmentsEnabled = types.AttachmentsEnabled,
                ImagesEnabled = types.ImagesEnabled,
                ArchivesEnabled = types.ArchivesEnabled,
                TmailDatabaseEnabled = types.TmailDatabaseEnabled,
                HmrcSubmissionsEnabled = types.HmrcSubmissionsEnabled
            };
        }

        public void SaveSettings(AccountsAdminDataService.Model.Settings settings, out ServiceResultMessageEnum result)
        {
            result = Results.From(_client.SetSettings(new teldaLix.Settings
            {
                DailyBackupEnabled = settings.IsDailyBackupEnabled,
                DailyBackupTime = settings.DailyBackupAt,
                RegularBackupEnabled = settings.IsRegularBackupEnabled,
                RegularBackupIntervalHours = (uint)settings.BackupInterval,
                RegularBackupStartingAt = settings.RegularBackupStartingAt,
                DeleteBackupsOlderThanDays = settings.DeleteBackupsOlderThanDays,
                DeleteCheckDataOlderThanDays = settings.DeleteCheckDataOlderThanDays,
                BackupDrive = string.IsNullOrEmpty(settings.BackupDrive) ? '\0' : settings.BackupDrive[0],
                SpaceLimitGB = settings.DiskSpaceLimit
            }));
            if (result == ServiceResultMessageEnum.Success)
                result = Results.From(_client.SetBackupTypeSettings(new BackupFileTypes
                {
                    AccountsDataEnabled = settings.AccountsDataEnabled,
                    ReportsEnabled = settings.ReportsEnabled,
                    LayoutsEnabled = settings.LayoutsEnabled,
                    AttachmentsEnabled = settings.AttachmentsEnabled,
                    ImagesEnabled = settings.ImagesEnabled,
                    ArchivesEnabled = settings.ArchivesEnabled,
                    TmailDatabaseEnabled = settings.TmailDatabaseEnabled,
                    HmrcSubmissionsEnabled = settings.HmrcSubmissionsEnabled
                }));
        }

        public AccountsAdminDataService.Model.ProxySettings LoadProxySettings(ref ServiceResultMessageEnum result)
        {
            var proxy = new teldaLix.ProxySettings();
            result = Results.From(_client.GetProxySettings(ref proxy));
            if (result != ServiceResultMessageEnum.Success)
                return null;
            return new AccountsAdminDataService.Model.ProxySettings { UseProxy = proxy.UseProxy, Address = proxy.ProxyAddress, Username = proxy.UserName, Password = proxy.Password, Domain = proxy.Domain };
        }

        public void SaveProxySettings(AccountsAdminDataService.Model.ProxySettings settings, ref ServiceResultMessageEnum result)
        {
            result = Results.From(_client.SetProxySettings(new teldaLix.ProxySettings { UseProxy = settings.UseProxy, ProxyAddress = settings.Address, UserName = settings.Username, Password = settings.Password, Domain = settings.Domain }));
        }

        /// <summary>
        /// Makes the folder and answers NO_ERROR (0) or the Win32 error code of the failure.
        /// </summary>
        public int CreateBackupLocation(string path)
        {
            try
            {
                Directory.CreateDirectory(path);
                return 0;
            }
            catch (UnauthorizedAccessException) { return 5; }      // ERROR_ACCESS_DENIED
            catch (PathTooLongException) { return 206; }           // ERROR_FILENAME_EXCED_RANGE
            catch (DirectoryNotFoundException) { return 3; }       // ERROR_PATH_NOT_FOUND
            catch (NotSupportedException) { return 161; }          // ERROR_BAD_PATHNAME
            catch (ArgumentException) { return 123; }              // ERROR_INVALID_NAME
            catch (IOException) { return 267; }                    // ERROR_DIRECTORY: a file has the name
        }

        #endregion

        #region Lists

        public IItemsProvider<T> GetVirtualizationProvider<T>() where T : class
        {
            if (typeof(T) == typeof(BackupItem))
                return (IItemsProvider<T>)new QueryProvider<Backup, BackupItem>(_client, Results.ToBackupItem);
            if (typeof(T) == typeof(CheckDataItem))
                return (IItemsProvider<T>)new QueryProvider<CheckDataResult, CheckDataItem>(_client, Results.ToCheckDataItem);
            if (typeof(T) == typeof(UserItem))
                return (IItemsProvider<T>)new QueryProvider<User, UserItem>(_client, Results.ToUserItem);
            if (typeof(T) == typeof(CompanyItem))
                return (IItemsProvider<T>)new QueryProvider<Company, CompanyItem>(_client, Results.ToCompanyItem);
            if (typeof(T) == typeof(CompanyOverviewItem))
                return (IItemsProvider<T>)new QueryProvider<Company, CompanyOverviewItem>(_client, ToOverview);
            if (typeof(T) == typeof(EmailNotificationItem))
                return (IItemsProvider<T>)new EmailProvider(this);
            throw new NotSupportedException(typeof(T).Name);
        }

        public int GetFetchCount<T>(List<FilterDescriptor> filters) where T : class
        {
            return GetVirtualizationProvider<T>().FetchCount(filters);
        }

        public ServiceResultMessageEnum DeleteItems<T>(List<uint> ids, bool idsSelected) where T : class
        {
            if (typeof(T) == typeof(BackupItem)) return Results.From(_client.DeleteData<Backup>(ids, idsSelected));
            if (typeof(T) == typeof(CheckDataItem)) return Results.From(_client.DeleteData<CheckDataResult>(ids, idsSelected));
            if (typeof(T) == typeof(UserItem)) return Results.From(_client.DeleteData<User>(ids, idsSelected));
            if (typeof(T) == typeof(CompanyItem)) return Results.From(_client.DeleteData<Company>(ids, idsSelected));
            if (typeof(T) == typeof(EmailNotificationItem))
            {
                CachedEmails.RemoveAll(e => ids.Contains(e.Id) == idsSelected);
                NumberCachedEmails();
                return ServiceResultMessageEnum.Success;
            }
            return ServiceResultMessageEnum.Unsupported;
        }

        public ServiceResultMessageEnum SetBackupEnabled(IEnumerable<CompanyItem> companies)
        {
            return Results.From(_client.SetBackupEnabled(companies.Select(c => new Company { Id = c.Id, CompanyName = c.CompanyName, Path = c.Path, BackupEnabled = c.IsSelected }).ToList()));
        }

        /// <summary>
        /// Overview of a company: its latest backup and its latest check data result.
        /// </summary>
        private CompanyOverviewItem ToOverview(Company company)
        {
            var latest = new List<SortCriterion> { new SortCriterion { Column = ColumnName.DateAndTime, Descending = true } };
            var ofCompany = new List<FilterCriterion> { new FilterCriterion { Column = ColumnName.CompanyId, Operator = teldaLix.FilterOperator.Equal, Value = company.Id.ToString() } };
            var backups = new List<Backup>();
            var checks = new List<CheckDataResult>();
            uint total = 0;
            _client.QueryData(0, 1, ref backups, ref total, latest, ofCompany);
            _client.QueryData(0, 1, ref checks, ref total, latest, ofCompany);
            var backup = backups.Count > 0 ? new OverviewItem { Title = "Backup", Status = Results.ToStatus(backups[0].BackupStatus).Status, Info = backups[0].BackupPath, LastRun = Results.ToTime(backups[0].Time) }
                                           : new OverviewItem { Title = "Backup", Status = StatusEnum.Unknown, Info = "No backup" };
            var check = checks.Count > 0 ? new OverviewItem { Title = "Check data", Status = Results.ToStatus(checks[0].Errors, checks[0].Warnings, checks[0].Comments).Status, Info = string.Format("{0} errors, {1} warnings, {2} comments", checks[0].Errors, checks[0].Warnings, checks[0].Comments), LastRun = Results.ToTime(checks[0].Time) }
                                         : new OverviewItem { Title = "Check data", Status = StatusEnum.Unknown, Info = "Not run" };
            return new CompanyOverviewItem { Id = company.Id, Title = company.CompanyName, Items = new[] { backup, check } };
        }

        /// <summary>
        /// Pages of one kind of record, sorted and filtered by the data service; sort and filter
        /// names that are not its columns are left out.
        /// </summary>
        private class QueryProvider<TRecord, TItem> : IItemsProvider<TItem>
        {
            private readonly AdminClient _client;
            private readonly Func<TRecord, TItem> _toItem;

            public QueryProvider(AdminClient client, Func<TRecord, TItem> toItem)
            {
                _client = client;
                _toItem = toItem;
            }

            public int FetchCount(List<FilterDescriptor> filters)
            {
                uint count = 0;
                _client.GetCount<TRecord>(ToCriteria(filters), ref count);
                return (int)count;
            }

            public IList<TItem> FetchRange(int startIndex, int count, SortDescriptionCollection sort, List<FilterDescriptor> filters)
            {
                var records = new List<TRecord>();
                uint total = 0;
                var sortCriteria = new List<SortCriterion>();
                foreach (var description in sort ?? new SortDescriptionCollection())
                    if (Enum.TryParse(description.PropertyName, true, out ColumnName column))
                        sortCriteria.Add(new SortCriterion { Column = column, Descending = description.Direction == ListSortDirection.Descending });
                _client.QueryData((uint)startIndex, (uint)count, ref records, ref total, sortCriteria, ToCriteria(filters));
                return records.Select(_toItem).ToList();
            }

            private static List<FilterCriterion> ToCriteria(List<FilterDescriptor> filters)
            {
                var criteria = new List<FilterCriterion>();
                foreach (var filter in filters ?? new List<FilterDescriptor>())
                    if (Enum.TryParse(filter.Column, true, out ColumnName column))
                        criteria.Add(new FilterCriterion
                        {
                            Column = column,
                            Operator = filter.Operator == Druid.DataVirtualization.FilterOperator.GreaterThanOrEqual ? teldaLix.FilterOperator.GreaterOrEqualThan
                                     : filter.Operator == Druid.DataVirtualization.FilterOperator.LessThanOrEqual ? teldaLix.FilterOperator.LessOrEqualTo
                                     : teldaLix.FilterOperator.Equal,
                            Value = filter.Value
                        });
                return criteria;
            }
        }

        #endregion

        #region E-mail notification list

        /// <summary>
        /// The list being edited: the service's list until FlushCachedItems hands the edits over.
        /// </summary>
        private List<EmailNotificationItem> CachedEmails
        {
            get
            {
                if (_cachedEmails == null)
                {
                    lock (_emailNotifications)
                        _cachedEmails = _emailNotifications.Select(a => new EmailNotificationItem { EmailAddress = a }).ToList();
                    NumberCachedEmails();
                }
                return _cachedEmails;
            }
        }

        // Ids run 1..n so that a new item's id (count + 1) is never taken.
        private void NumberCachedEmails()
        {
            for (int i = 0; i < _cachedEmails.Count; i++)
                _cachedEmails[i].Id = (uint)(i + 1);
        }

        public bool AddCachedItem<T>(T item) where T : class
        {
            var email = item as EmailNotificationItem ?? throw new NotSupportedException(typeof(T).Name);
            if (CachedEmails.Any(e => string.Equals(e.EmailAddress, email.EmailAddress, StringComparison.OrdinalIgnoreCase)))
                return false;
            CachedEmails.Add(email);
            return true;
        }

        public void FlushCachedItems<T>(out ServiceResultMessageEnum result) where T : class
        {
            if (typeof(T) != typeof(EmailNotificationItem))
                throw new NotSupportedException(typeof(T).Name);
            if (!IsConnected)
            {
                result = ServiceResultMessageEnum.NotConnected;
                return;
            }
            lock (_emailNotifications)
            {
                _emailNotifications.Clear();
                _emailNotifications.AddRange(CachedEmails.Select(e => e.EmailAddress));
            }
            result = ServiceResultMessageEnum.Success;
        }

        public bool GetEmailNotificationsEnabled() => _emailNotificationsEnabled;

        public ServiceResultMessageEnum SetEmailNotificationsEnabled(bool enabled) => Change(() => _emailNotificationsEnabled = enabled);

        private class EmailProvider : IItemsProvider<EmailNotificationItem>
        {
            private readonly AccountsAdminClientDataService _service;

            public EmailProvider(AccountsAdminClientDataService service)
            {
                _service = service;
            }

            public int FetchCount(List<FilterDescriptor> filters) => _service.CachedEmails.Count;

            public IList<EmailNotificationItem> FetchRange(int startIndex, int count, SortDescriptionCollection sort, List<FilterDescriptor> filters)
            {
                IEnumerable<EmailNotificationItem> items = _service.CachedEmails.ToList();
                if (sort != null && sort.Count > 0)
                    items = sort[0].Direction == ListSortDirection.Descending ? items.OrderByDescending(e => e.EmailAddress) : items.OrderBy(e => e.EmailAddress);
                return items.Skip(startIndex).Take(count).ToList();
            }
        }

        #endregion

        #region Licence, analytics and update flags

        private ServiceResultMessageEnum Change(Action change)
        {
            if (!IsConnected)
                return ServiceResultMessageEnum.NotConnected;
            change();
            return ServiceResultMessageEnum.Success;
        }

        public ServiceResultMessageEnum ClearLicence() => Change(() => _storesALicence = false);

        public ServiceResultMessageEnum AllowLicenceToBeStored(bool allow) => Change(() => _allowsLicenceToBeStored = allow);

        public bool SuportsLicenceCaching() => true;

        public bool StoresALicence() => _storesALicence;

        public bool AllowsLicenceToBeStored() => _allowsLicenceToBeStored;

        public bool CanClearLicence() => true;

        public bool GetDataServiceMajorVersionUpdateEnabled() => _majorVersionUpdateEnabled;

        public ServiceResultMessageEnum SetDataServiceMajorVersionUpdateEnabled(bool enabled) => Change(() => _majorVersionUpdateEnabled = enabled);

        public bool GetAnalyticsOptOutCapable() => true;

        public bool GetAnalyticsOptOut() => _analyticsOptOut;

        public ServiceResultMessageEnum SetAnalyticsOptOut(bool optOut) => Change(() => _analyticsOptOut = optOut);

        #endregion
    }
}
