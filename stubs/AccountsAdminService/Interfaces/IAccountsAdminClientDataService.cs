// Stand-in for the accounts data service client library's contracts: the data service (settings,
// lists, licence and update flags, proxy) and the control service (start, stop, status).
using AccountsAdminDataService.Model;
using Druid.DataVirtualization;
using System.Collections.Generic;

namespace AccountsAdminService.Interfaces
{
    public interface IAccountsAdminClientDataService : IVirtualizedDataProvider
    {
        bool IsConnected { get; }
        string Server { get; }
        ServiceResultMessageEnum Connect_Raw(string server, int version);
        void Disconnect();

        Settings LoadSettings(out ServiceResultMessageEnum result);
        void SaveSettings(Settings settings, out ServiceResultMessageEnum result);
        ProxySettings LoadProxySettings(ref ServiceResultMessageEnum result);
        void SaveProxySettings(ProxySettings settings, ref ServiceResultMessageEnum result);

        /// <summary>Creates the folder on the server; answers a Win32 error code (0 when made).</summary>
        int CreateBackupLocation(string path);

        int GetFetchCount<T>(List<FilterDescriptor> filters) where T : class;
        /// <summary>Deletes the items with these ids, or when idsSelected is false every item but them.</summary>
        ServiceResultMessageEnum DeleteItems<T>(List<uint> ids, bool idsSelected) where T : class;
        /// <summary>Adds to the list kept until FlushCachedItems; false when it holds the item already.</summary>
        bool AddCachedItem<T>(T item) where T : class;
        void FlushCachedItems<T>(out ServiceResultMessageEnum result) where T : class;
        /// <summary>Backs up the companies that are selected and no longer the others given.</summary>
        ServiceResultMessageEnum SetBackupEnabled(IEnumerable<CompanyItem> companies);

        bool GetEmailNotificationsEnabled();
        ServiceResultMessageEnum SetEmailNotificationsEnabled(bool enabled);

        ServiceResultMessageEnum ClearLicence();
        ServiceResultMessageEnum AllowLicenceToBeStored(bool allow);
        bool SuportsLicenceCaching();
        bool StoresALicence();
        bool AllowsLicenceToBeStored();
        bool CanClearLicence();

        bool GetDataServiceMajorVersionUpdateEnabled();
        ServiceResultMessageEnum SetDataServiceMajorVersionUpdateEnabled(bool enabled);

        bool GetAnalyticsOptOutCapable();
        bool GetAnalyticsOptOut();
        ServiceResultMessageEnum SetAnalyticsOptOut(bool optOut);
    }

    public interface IAccountsAdminControlService
    {
        string GetSelectedServer();
        void SetSelectedServer(string server);
        ServiceResultMessageEnum Connect(string server, int version, string appName);
        int GetServiceVersion();
        bool IsControlServiceConnected();
        void SetControlServiceConnected(bool connected);
        ServiceResultMessageEnum GetServerStatus(string server, out ServiceStatusEnum status);
        /// <summary>The status last stored by SetServiceStatus, as a ServiceStatusEnum value.</summary>
        int GetServiceStatus();
        void SetServiceStatus(int status);
        ServiceResultMessageEnum Start(string server);
        ServiceResultMessageEnum Shutdown(string server);
        List<UserItem> GetConnectedUsers(string server, out ServiceResultMessageEnum result);
    }
}
