/*
 * Wraps a native administration library in a managed client. Methods with string arguments copy
 * them into unmanaged ANSI buffers, call the matching export, free the buffers and turn the
 * integer return code into a ServiceCallResult through ToServiceCallResult. Reads of query rows,
 * settings and proxy settings work through callbacks: the native side calls a private method that
 * fills a list or struct field, and the public method then hands that data to the caller. Sort
 * criteria, filter criteria and ID selections are staged on the native side by separate add calls
 * before a query, count, delete or flush. The methods that stage such state take one shared lock.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace teldaLix
{
  public class AdminClient
  {
    [DllImport(@"sg50AdminDll.dll")]
    static extern bool AdminIsConnected();
    [DllImport(@"sg50AdminDll.dll")]
    static extern void AdminSilenceUi();
    [DllImport(@"sg50AdminDll.dll")]
    static extern int AdminConnect(IntPtr host, IntPtr appName);
    [DllImport(@"sg50AdminDll.dll")]
    static extern int AdminConnect_Raw(IntPtr host, IntPtr appName);
    [DllImport(@"sg50AdminDll.dll")]
    static extern void AdminDisconnect();
    [DllImport(@"sg50AdminDll.dll")]
    static extern int AdminQueryData(IntPtr callback, IntPtr type, uint startId, uint count, ref uint totalCount);
    [DllImport(@"sg50AdminDll.dll")]
    static extern int AdminClearSortCriteria();
    [DllImport(@"sg50AdminDll.dll")]
    static extern int AdminClearFilterCriteria();
    [DllImport(@"sg50AdminDll.dll")]
    static extern int AdminAddSortCriterion(uint column, bool descending);
    [DllImport(@"sg50AdminDll.dll")]
    static extern int AdminAddFilterCriterion(uint column, uint op, IntPtr value);
    [DllImport(@"sg50AdminDll.dll")]
    static extern int AdminFlushBackupEnabled();
    [DllImport(@"sg50AdminDll.dll")]
    static extern int AdminGetSettings(IntPtr callback);
    [DllImport(@"sg50AdminDll.dll")]
    static extern int AdminSetSettings(
        bool dailyBackupEnabled, IntPtr dailyBackupTime, bool regularBackupEnabled,
        int regularBackupIntervalHours, IntPtr dailyBackupStartingAt, int deleteBackupsOlderThanDays, int deleteCheckDataOlderThanDays,
        char backupDrive, int spaceLimitGB);
    [DllImport(@"sg50AdminDll.dll")]
    [PreserveSig]
    static extern void AdminSetConnectionClosedCallback(IntPtr callback);
    [DllImport(@"sg50AdminDll.dll")]
    static extern int AdminDeleteDataFlush(IntPtr type, bool idsSelected);
    [DllImport(@"sg50AdminDll.dll")]
    static extern void AdminAddId(uint id, bool flag);
    [DllImport(@"sg50AdminDll.dll")]
    static extern void AdminClearIds();
    [DllImport(@"sg50AdminDll.dll")]
    static extern int AdminGetCount(IntPtr type, ref uint count);
    [DllImport(@"sg50AdminDll.dll")]
    static extern int AdminGetBackupTypeSettings(ref bool accountsDataEnabled, ref bool reportsEnabled, ref bool layoutsEnabled,
      ref bool attachmentsEnabled, ref bool imagesEnabled, ref bool archivesEnabled, ref bool tmailDatabaseEnabled, ref bool hmrcSubmissionsEnabled);
    [DllImport(@"sg50AdminDll.dll")]
    static extern int AdminSetBackupTypeSettings(bool accountsDataEnabled, bool reportsEnabled,
      bool layoutsEnabled, bool attachmentsEnabled, bool imagesEnabled, bool archivesEnabled, bool tmailDatabaseEnabled, bool hmrcSubmissionsEnabled);
    [DllImport(@"sg50AdminDll.dll")]
    static extern int AdminGetTotalBackupBytes(ref Int64 bytes);
    [DllImport(@"sg50AdminDll.dll")]
    static extern int AdminGetServerDrives(IntPtr driveBuffer, int length);
    [DllImport(@"sg50AdminDll.dll")]
    static extern int AdminRegisterBackupRestoreNotifications(IntPtr pCallback, ref uint observerId);
    [DllImport(@"sg50AdminDll.dll")]
    static extern int AdminUnregisterBackupRestoreNotifications(uint observerId);
    [DllImport(@"sg50AdminDll.dll")]
    static extern int ADMSetProxy(bool fUseProxy, IntPtr proxyAddress, IntPtr domain, IntPtr username, IntPtr password);
    [DllImport(@"sg50AdminDll.dll")]
    static extern int AdminGetProxySettings(IntPtr callback);

    /// <summary>
    /// Callback signature for query rows. One wide signature carries the fields of all four row
    /// kinds, and query names the kind each row belongs to.
    /// </summary>
    private delegate void QueryCallbackDelegate(
      string query, uint id, uint companyId, string username, string machinename, string time, string company, bool backupEnabled,
      string filename, string path, uint backupStatus, Int64 sizeBytes,
      uint errors, uint warnings, uint comments);
    private delegate void GetSettingsDelegate(
      bool dailyBackupEnabled, string dailyBackupTime, bool regularBackupEnabled, int regularBackupIntervalHours,
      string regularBackupStartingAt, int deleteBackupsOlderThanDays, int deleteCheckDataOlderThanDays,
      char backupDrive, int spaceLimitGB, bool limitReached);
    private delegate void GetProxySettingsDelegate(
      bool useProxy, string proxyAddress, string proxyUser, string proxyPassword, string proxyDomain);
    public delegate void ConnectionClosedDelegate(ref Int64 connectionId);
    public delegate void BackupRestoreNotificationDelegate(
      string dataPath, BackupRestoreNotification notification);

    /// <summary>
    /// Serializes methods that stage native criteria or IDs or that read the callback-filled fields
    /// below, so two threads cannot interleave their clear, add, query and clear calls.
    /// </summary>
    private object _lock = new object();
    /// <summary>
    /// The delegates are kept in fields for the life of the client, so the garbage collector does
    /// not reclaim them while native code holds function pointers made from them.
    /// </summary>
    private QueryCallbackDelegate _QueryCallbackDelegate;
    private GetSettingsDelegate _GetSettingsDelegate;
    private ConnectionClosedDelegate _ConnectionClosedDelegate;
    /// <summary>
    /// Holds the caller's handler. Native code is only given _ConnectionClosedDelegate, which
    /// forwards to this one.
    /// </summary>
    private ConnectionClosedDelegate _UserconnectionClosedDelegate;
    private GetProxySettingsDelegate _GetProxySettingsDelegate;

    /// <summary>
    /// A 26-byte buffer reused by every GetServerFixedDrives call. Its contents are copied to and
    /// from unmanaged memory around the native call.
    /// </summary>
    private byte[] _driveArray = new byte[26];

    public AdminClient()
    {
      _QueryCallbackDelegate = new QueryCallbackDelegate(QueryCallback);
      _GetSettingsDelegate = new GetSettingsDelegate(GetSettingsCallback);
      _GetProxySettingsDelegate = new GetProxySettingsDelegate(GetProxySettingsCallback);
      _ConnectionClosedDelegate = new ConnectionClosedDelegate(ConnectionClosedCallback);
    }

    public bool IsConnected()
    {
      return AdminIsConnected();
    }

    public void SilenceUi()
    {
      AdminSilenceUi();
    }

    public ServiceCallResult Connect(string host, string appName)
    {
      IntPtr pHost = Marshal.StringToHGlobalAnsi(host);
      IntPtr pAppName = Marshal.StringToHGlobalAnsi(appName);

      // The ANSI buffers are freed only after the native call returns, so they stay valid for its
      // whole duration. Connect_Raw follows the same steps with the other export.
      int result = AdminConnect(pHost, pAppName);

      Marshal.FreeHGlobal(pHost);
      Marshal.FreeHGlobal(pAppName);

      return (ToServiceCallResult(result));
    }

    public ServiceCallResult Connect_Raw(string host, string appName)
    {
      IntPtr pHost = Marshal.StringToHGlobalAnsi(host);
      IntPtr pAppName = Marshal.StringToHGlobalAnsi(appName);

      int result = AdminConnect_Raw(pHost, pAppName);

      Marshal.FreeHGlobal(pHost);
      Marshal.FreeHGlobal(pAppName);

      return (ToServiceCallResult(result));
    }

    public void Disconnect()
    {
      AdminDisconnect();
    }

    /// <summary>
    /// The function pointer is made from the caller's delegate, which this class does not store, so
    /// the caller must keep that delegate referenced while the observer stays registered.
    /// observerId is written by the native call and is the value to pass to
    /// UnregisterBackupRestoreNotifications.
    /// </summary>
    public ServiceCallResult RegisterBackupRestoreNotifications(BackupRestoreNotificationDelegate backupRestoreNotificationDelegate, ref uint observerId)
    {
      IntPtr pCallback = Marshal.GetFunctionPointerForDelegate(backupRestoreNotificationDelegate);
      int result = AdminRegisterBackupRestoreNotifications(pCallback, ref observerId);
      return (ToServiceCallResult(result));
    }

    public ServiceCallResult UnregisterBackupRestoreNotifications(uint observerId)
    {
      int result = AdminUnregisterBackupRestoreNotifications(observerId);
      return (ToServiceCallResult(result));
    }

    /// <summary>
    /// Runs one paged query for the row kind named by typeof(T).Name. For example, T = Company
    /// sends the string "Company", and QueryCallback fills _companies.
    /// </summary>
    public ServiceCallResult QueryData<T>(uint startId, uint count, ref List<T> items, ref uint totalCount, List<SortCriterion> sortCriteria, List<FilterCriterion> filterCriteria)
    {
      lock (_lock)
      {
        // All four row lists are cleared first so rows from an earlier query never appear in this
        // result.
        _users.Clear();
        _companies.Clear();
        _backups.Clear();
        _checkDataResults.Clear();
        items.Clear();

        SetSortsAndFilters(sortCriteria, filterCriteria);

        IntPtr pType = Marshal.StringToHGlobalAnsi(typeof(T).Name);
        IntPtr pCallback = Marshal.GetFunctionPointerForDelegate(_QueryCallbackDelegate);
        // While AdminQueryData runs, the native side calls QueryCallback, which appends rows to
        // the list matching the row's query name.
        int result = AdminQueryData(pCallback, pType, startId, count, ref totalCount);
        Marshal.FreeHGlobal(pType);

        ServiceCallResult backupServiceResult = ToServiceCallResult(result);

        // Criteria are cleared whatever the result, so a failed query leaves no sorts or filters
        // behind for the next GetCount or QueryData.
        AdminClearSortCriteria();
        AdminClearFilterCriteria();

        // On failure the caller gets an empty items list, because it was cleared above.
        if (backupServiceResult != ServiceCallResult.Success)
        {
          return (backupServiceResult);
        }

        // Only the list whose type name equals T's name is copied into items. For a T outside
        // these four kinds, items stays empty.
        if (typeof(T).Name == typeof(Backup).Name)
        {
          foreach (var item in _backups)
          {
            items.Add((T)Convert.ChangeType(item, typeof(T)));
          }
        }

        if (typeof(T).Name == typeof(CheckDataResult).Name)
        {
          foreach (var item in _checkDataResults)
          {
            items.Add((T)Convert.ChangeType(item, typeof(T)));
          }
        }

        if (typeof(T).Name == typeof(User).Name)
        {
          foreach (var item in _users)
          {
            items.Add((T)Convert.ChangeType(item, typeof(T)));
          }
        }

        if (typeof(T).Name == typeof(Company).Name)
        {
          foreach (var item in _companies)
          {
            items.Add((T)Convert.ChangeType(item, typeof(T)));
          }
        }

        return (backupServiceResult);
      }
    }

    /// <summary>
    /// Loads each id into the native ID list with the flag false, then flushes a delete for the row
    /// kind named by T. idsSelected is passed through unchanged.
    /// </summary>
    public ServiceCallResult DeleteData<T>(List<UInt32> ids, bool idsSelected)
    {
      lock (_lock)
      {
        AdminClearIds();

        foreach (var id in ids)
        {
          AdminAddId(id, false);
        }

        IntPtr pType = Marshal.StringToHGlobalAnsi(typeof(T).Name);
        int result = AdminDeleteDataFlush(pType, idsSelected);
        Marshal.FreeHGlobal(pType);

        // Leaves the shared native ID list empty after the flush.
        AdminClearIds();

        return (ToServiceCallResult(result));
      }
    }

    /// <summary>
    /// Counts rows of T's kind under filterCriteria only. Sorting gets null, which
    /// SetSortsAndFilters skips. count is written by the native call.
    /// </summary>
    public ServiceCallResult GetCount<T>(List<FilterCriterion> filterCriteria, ref uint count)
    {
      lock (_lock)
      {
        SetSortsAndFilters(null, filterCriteria);

        IntPtr pType = Marshal.StringToHGlobalAnsi(typeof(T).Name);
        ServiceCallResult result = ToServiceCallResult(AdminGetCount(pType, ref count));
        Marshal.FreeHGlobal(pType);

        AdminClearSortCriteria();
        AdminClearFilterCriteria();

        return (result);
      }
    }

    public ServiceCallResult GetSettings(ref Settings settings)
    {
      lock (_lock)
      {
        // AdminGetSettings calls GetSettingsCallback, which writes _settings. Because Settings is
        // a struct, the assignment below copies it, so later callbacks do not change the caller's
        // value. On a result other than Success, settings keeps what the caller passed in.
        IntPtr pCallback = Marshal.GetFunctionPointerForDelegate(_GetSettingsDelegate);
        int result = AdminGetSettings(pCallback);
        ServiceCallResult expectedResult = ToServiceCallResult(result);

        if (expectedResult == ServiceCallResult.Success)
        {
          settings = _settings;
        }

        return (expectedResult);
      }
    }

    public ServiceCallResult SetSettings(Settings settings)
    {
      lock (_lock)
      {
        IntPtr pDailyBackupTime = Marshal.StringToHGlobalAnsi(settings.DailyBackupTime);
        IntPtr pRegularBackupStartingAt = Marshal.StringToHGlobalAnsi(settings.RegularBackupStartingAt);
        // The uint fields are cast to int. Unless overflow checking is enabled, a value above
        // int.MaxValue arrives negative; for example, 3000000000 becomes -1294967296.
        ServiceCallResult result = ToServiceCallResult(
          AdminSetSettings(settings.DailyBackupEnabled, pDailyBackupTime, settings.RegularBackupEnabled,
          (int)settings.RegularBackupIntervalHours, pRegularBackupStartingAt, (int)settings.DeleteBackupsOlderThanDays, (int)settings.DeleteCheckDataOlderThanDays,
          settings.BackupDrive, (int)settings.SpaceLimitGB));
        Marshal.FreeHGlobal(pDailyBackupTime);
        Marshal.FreeHGlobal(pRegularBackupStartingAt);

        return (result);
      }
    }

    /// <summary>
    /// Reuses the native ID list, this time with each company's BackupEnabled value as the flag, so
    /// AdminFlushBackupEnabled applies the whole list in one call. Only Id and BackupEnabled are
    /// sent. The list is cleared before loading but not afterwards.
    /// </summary>
    public ServiceCallResult SetBackupEnabled(List<Company> companies)
    {
      lock (_lock)
      {
        AdminClearIds();

        foreach (var company in companies)
        {
          AdminAddId(company.Id, company.BackupEnabled);
        }

        return (ToServiceCallResult(AdminFlushBackupEnabled()));
      }
    }

    public ServiceCallResult GetBackupTypeSettings(ref BackupFileTypes backupFileTypes)
    {
      lock (_lock)
      {
        // The ref arguments point at the fields of the caller's struct, so the native call writes
        // the flags straight into it rather than into a field of this class.
        return (ToServiceCallResult(AdminGetBackupTypeSettings(ref backupFileTypes.AccountsDataEnabled, ref backupFileTypes.ReportsEnabled,
          ref backupFileTypes.LayoutsEnabled, ref backupFileTypes.AttachmentsEnabled, ref backupFileTypes.ImagesEnabled,
          ref backupFileTypes.ArchivesEnabled, ref backupFileTypes.TmailDatabaseEnabled, ref backupFileTypes.HmrcSubmissionsEnabled)));
      }
    }

    public ServiceCallResult SetBackupTypeSettings(BackupFileTypes backupFileTypes)
    {
      lock (_lock)
      {
        return (ToServiceCallResult(AdminSetBackupTypeSettings(backupFileTypes.AccountsDataEnabled, backupFileTypes.ReportsEnabled,
        backupFileTypes.LayoutsEnabled, backupFileTypes.AttachmentsEnabled, backupFileTypes.ImagesEnabled,
        backupFileTypes.ArchivesEnabled, backupFileTypes.TmailDatabaseEnabled, backupFileTypes.HmrcSubmissionsEnabled)));
      }
    }

    public ServiceCallResult GetTotalBackupBytes(ref long bytes)
    {
      lock (_lock)
      {
        return (ToServiceCallResult(AdminGetTotalBackupBytes(ref bytes)));
      }
    }

    /// <summary>
    /// Replaces the native criteria rather than extending them. Both lists are cleared, then each
    /// criterion is added in list order, with Column and Operator sent as their enum ordinals
    /// (CompanyName is 1, GreaterThan is 2). A null list adds nothing. QueryData and GetCount call
    /// this under _lock and clear the criteria again after their native call.
    /// </summary>
    protected void SetSortsAndFilters(List<SortCriterion> sortCriteria, List<FilterCriterion> filterCriteria)
    {
      AdminClearSortCriteria();
      AdminClearFilterCriteria();

      if (sortCriteria != null)
      {
        foreach (var criterion in sortCriteria)
        {
          AdminAddSortCriterion((uint)criterion.Column, criterion.Descending);
        }
      }

      if (filterCriteria != null)
      {
        foreach (var criterion in filterCriteria)
        {
          // Each filter value gets its own ANSI buffer, which is freed right after its add call
          // returns.
          IntPtr pValue = Marshal.StringToHGlobalAnsi(criterion.Value);

          AdminAddFilterCriterion((uint)criterion.Column, (uint)criterion.Operator, pValue);

          Marshal.FreeHGlobal(pValue);
        }
      }
    }

    /// <summary>
    /// Called by native code when the connection closes. It forwards to the handler stored by
    /// SetConnectionClosedCallback.
    /// </summary>
    private void ConnectionClosedCallback(ref Int64 connectionId)
    {
      _UserconnectionClosedDelegate.Invoke(ref connectionId);
    }

    /// <summary>
    /// Row lists filled by QueryCallback during AdminQueryData and copied out by QueryData under
    /// _lock.
    /// </summary>
    private List<User> _users = new List<User>();
    private List<Company> _companies = new List<Company>();
    private List<Backup> _backups = new List<Backup>();
    private List<CheckDataResult> _checkDataResults = new List<CheckDataResult>();
    private void QueryCallback(
      string query, uint id, uint companyId, string username, string machinename, string time, string company, bool backupEnabled,
      string filename, string path, uint backupStatus, Int64 sizeBytes, uint errors, uint warnings, uint comments)
    {

      // query chooses the row kind, and arguments that kind does not use are ignored. A query
      // string matching none of the four kinds adds nothing. Backup rows take their path from
      // filename, while Company rows use path.
      if (query == "Backup")
      {
        // C# requires every field of a struct local to be assigned before the struct is used. A
        // field added to Backup, CheckDataResult, User or Company must therefore also be set in
        // its branch here.
        Backup backup;
        backup.Id = id;
        backup.CompanyId = companyId;
        backup.CompanyName = company;
        backup.BackupPath = filename;
        backup.Time = time;
        // The cast maps by ordinal, so 0 gives NoCheckDataResult and 2 gives RunWithErrors. A
        // number above 5 becomes an unnamed BackupState value.
        backup.BackupStatus = (BackupState)backupStatus;
        backup.SizeBytes = sizeBytes;
        _backups.Add(backup);
      }

      if (query == "CheckDataResult")
      {
        CheckDataResult result;
        result.Id = id;
        result.CompanyId = companyId;
        result.CompanyName = company;
        result.Time = time;
        result.Errors = errors;
        result.Warnings = warnings;
        result.Comments = comments;
        _checkDataResults.Add(result);
      }

      if (query == "User")
      {
        User user;
        user.Id = id;
        user.UserName = username;
        user.Client = machinename;
        user.LoginTime = time;
        user.CompanyName = company;
        _users.Add(user);
      }

      if (query == "Company")
      {
        Company cmp;
        cmp.Id = id;
        cmp.Path = path;
        cmp.BackupEnabled = backupEnabled;
        cmp.CompanyName = company;
        _companies.Add(cmp);
      }

    }

    /// <summary>
    /// Overwritten by GetSettingsCallback and copied out by GetSettings.
    /// </summary>
    Settings _settings = new Settings();

    private void GetSettingsCallback(
      bool dailyBackupEnabled, string dailyBackupTime, bool regularBackupEnabled, int regularBackupIntervalHours,
      string regularBackupStartingAt, int deleteBackupsOlderThanDays, int deleteCheckDataOlderThanDays,
      char backupDrive, int spaceLimitGB, bool limitReached)
    {

      _settings.DailyBackupEnabled = dailyBackupEnabled;
      _settings.DailyBackupTime = dailyBackupTime;
      _settings.RegularBackupEnabled = regularBackupEnabled;
      // Negative ints wrap when cast to uint unless overflow checking is on; for example, -1
      // becomes 4294967295. The same applies to the other day and size fields.
      _settings.RegularBackupIntervalHours = (uint)regularBackupIntervalHours;
      _settings.RegularBackupStartingAt = regularBackupStartingAt;
      _settings.DeleteBackupsOlderThanDays = (uint)deleteBackupsOlderThanDays;
      _settings.DeleteCheckDataOlderThanDays = (uint)deleteCheckDataOlderThanDays;
      _settings.BackupDrive = backupDrive;
      _settings.SpaceLimitGB = (uint)spaceLimitGB;
      _settings.LimitReached = limitReached;
    }

    /// <summary>
    /// Copies _driveArray into an unmanaged buffer, lets AdminGetServerDrives work on it, copies it
    /// back, and turns each nonzero byte into a drive string. For example, byte 67 gives "C:". Zero
    /// bytes are skipped, and drives is cleared first.
    /// </summary>
    public ServiceCallResult GetServerFixedDrives(ref List<string> drives)
    {
      drives.Clear();

      // Marshal.SizeOf of one byte is 1, so size is 26, the array length.
      int size = Marshal.SizeOf(_driveArray[0]) * _driveArray.Length;

      IntPtr pnt = Marshal.AllocHGlobal(size);

      Marshal.Copy(_driveArray, 0, pnt, _driveArray.Length);

      int result = AdminGetServerDrives(pnt, _driveArray.Length);

      // The buffer is copied back into the array before being freed, so the loop below reads what
      // the native call left there.
      Marshal.Copy(pnt, _driveArray, 0, _driveArray.Length);

      Marshal.FreeHGlobal(pnt);

      foreach (var driveChar in _driveArray)
      {
        if (driveChar > 0)
        {
          char drive = (char)driveChar;
          drives.Add(drive + @":");
        }
      }
      return (ToServiceCallResult(result));
    }

    public void SetConnectionClosedCallback(ConnectionClosedDelegate connectionClosedDelegate)
    {
      // The caller's handler is stored before the wrapper is registered, so a close reported right
      // after registration finds a handler to call.
      _UserconnectionClosedDelegate = connectionClosedDelegate;
      lock (_lock)
      {
        AdminSetConnectionClosedCallback(Marshal.GetFunctionPointerForDelegate(_ConnectionClosedDelegate));
      }
    }

    /// <summary>
    /// Maps native codes 1 to 8 onto the ServiceCallResult member with the same numeric value, from
    /// 1 Success up to 8 ServiceError. Any other code, such as 0 or 9, becomes Unsupported.
    /// </summary>
    public static ServiceCallResult ToServiceCallResult(int result)
    {
      if (result == 1)
      {
        return (ServiceCallResult.Success);
      }
      if (result == 2)
      {
        return (ServiceCallResult.ConnectionError);
      }
      if (result == 3)
      {
        return (ServiceCallResult.AccessDenied);
      }
      if (result == 4)
      {
        return (ServiceCallResult.DatabaseError);
      }
      if (result == 5)
      {
        return (ServiceCallResult.NotConnected);
      }
      if (result == 6)
      {
        return (ServiceCallResult.NotFound);
      }
      if (result == 7)
      {
        return (ServiceCallResult.SettingsError);
      }
      if (result == 8)
      {
        return (ServiceCallResult.ServiceError);
      }
      return (ServiceCallResult.Unsupported);
    }

    /// <summary>
    /// Filled during GetProxySettings. Its argument order is address, user, password, domain,
    /// unlike ADMSetProxy, which takes address, domain, user name, password.
    /// </summary>
    private void GetProxySettingsCallback(
      bool useProxy, string proxyAddress, string proxyUser, string proxyPassword, string proxyDomain)
    {
      _proxySettings.UseProxy = useProxy;
      _proxySettings.ProxyAddress = proxyAddress;
      _proxySettings.UserName = proxyUser;
      _proxySettings.Password = proxyPassword;
      _proxySettings.Domain = proxyDomain;
    }

    public ServiceCallResult SetProxySettings(ProxySettings settings)
    {
      lock (_lock)
      {
        // Each string gets its own ANSI buffer, and all four are freed after ADMSetProxy returns.
        IntPtr pProxyAddress = Marshal.StringToHGlobalAnsi(settings.ProxyAddress);
        IntPtr pDomain = Marshal.StringToHGlobalAnsi(settings.Domain);
        IntPtr pUserName = Marshal.StringToHGlobalAnsi(settings.UserName);
        IntPtr pPassword = Marshal.StringToHGlobalAnsi(settings.Password);

        ServiceCallResult result = ToServiceCallResult(ADMSetProxy(settings.UseProxy, pProxyAddress, pDomain, pUserName, pPassword));

        Marshal.FreeHGlobal(pProxyAddress);
        Marshal.FreeHGlobal(pDomain);
        Marshal.FreeHGlobal(pUserName);
        Marshal.FreeHGlobal(pPassword);

        return (result);
      }
    }

    private ProxySettings _proxySettings = new ProxySettings();

    public ServiceCallResult GetProxySettings(ref ProxySettings settings)
    {
      lock (_lock)
      {
        // Follows the same pattern as GetSettings: the callback writes _proxySettings, and only on
        // Success is that struct copied into settings.
        IntPtr pCallback = Marshal.GetFunctionPointerForDelegate(_GetProxySettingsDelegate);
        int result = AdminGetProxySettings(pCallback);
        ServiceCallResult expectedResult = ToServiceCallResult(result);

        if (expectedResult == ServiceCallResult.Success)
        {
          settings = _proxySettings;
        }

        return (expectedResult);
      }
    }

  }
}
