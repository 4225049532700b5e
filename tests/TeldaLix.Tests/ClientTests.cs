/*
 * Tests AdminClient and ControlClient against a data file whose path is put into an environment
 * variable before either client is used. Both clients and the list of closed connection ids are
 * static, so every test shares them and the data they change. Query wraps QueryData and fails the
 * test on any result other than Success. Several tests depend on changes made by others in the
 * same run, such as a stopped service or deleted rows, which is why each test reconnects first.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using teldaLix;
using Xunit;

namespace TeldaLix.Tests
{
  // AdminClient and ControlClient through the sg50AdminDll stand-in, which serves sg50admin-data.txt
  // (its state lives as long as the process, so every test starts from Connected()).
  public class ClientTests
  {
    static readonly AdminClient Admin = new AdminClient();
    static readonly ControlClient Control = new ControlClient();
    /// <summary>
    /// Ids passed to the connection-closed callback; a test clears it before relying on its
    /// contents.
    /// </summary>
    static readonly List<long> Closed = new List<long>();

    static ClientTests()
    {
      // Set in the static constructor, so it is in place before any test calls into the clients.
      Environment.SetEnvironmentVariable("SG50ADMIN_DATA", Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "sg50admin-data.txt"));
      // The callback receives the id by ref and records each closed connection.
      Admin.SetConnectionClosedCallback((ref long id) => Closed.Add(id));
    }

    static void Connected()
    {
      // The control connection is made first, and the data service is started before the admin
      // client connects, because an admin connect with the service stopped returns
      // ConnectionError.
      Assert.Equal(ServiceCallResult.Success, Control.Connect("localhost", "Tests"));
      // The result is not checked, so this call works whether a previous test left the service
      // stopped or running.
      Control.StartDataService("localhost");
      Assert.Equal(ServiceCallResult.Success, Admin.Connect("localhost", "Tests"));
    }

    /// <summary>
    /// T selects which kind of record is queried. start and count choose the page, total receives
    /// the number of matches before paging, and sort may be null.
    /// </summary>
    static List<T> Query<T>(uint start, uint count, ref uint total, List<SortCriterion> sort, params FilterCriterion[] filter)
    {
      var items = new List<T>();
      Assert.Equal(ServiceCallResult.Success, Admin.QueryData(start, count, ref items, ref total, sort, filter.ToList()));
      return items;
    }

    [Fact]
    public void QueryData_SortsFiltersAndPages()
    {
      Connected();
      uint total = 0;
      var page = Query<Backup>(1, 2, ref total, new List<SortCriterion> { new SortCriterion { Column = ColumnName.Size, Descending = true } },
        new FilterCriterion { Column = ColumnName.CompanyId, Operator = FilterOperator.Equal, Value = "1" });
      // total counts all three rows for company 1, while the page holds only two of them.
      Assert.Equal(3u, total);
      Assert.Equal(new uint[] { 11, 10 }, page.Select(b => b.Id));
      Assert.Equal("Acme Ltd", page[0].CompanyName);
      Assert.Equal(BackupState.RunWithWarnings, page[0].BackupStatus);
    }

    [Fact]
    public void DeleteData_RemovesTheSelectedIds()
    {
      Connected();
      // Deleting a missing id returns NotFound rather than Success.
      Assert.Equal(ServiceCallResult.Success, Admin.DeleteData<CheckDataResult>(new List<uint> { 20 }, true));
      Assert.Equal(ServiceCallResult.NotFound, Admin.DeleteData<CheckDataResult>(new List<uint> { 99 }, true));
      uint total = 0;
      // With id 20 gone, only 21 remains.
      Assert.Equal(new uint[] { 21 }, Query<CheckDataResult>(0, 10, ref total, null).Select(r => r.Id));
    }

    [Fact]
    public void GetCount_And_TotalBackupBytes()
    {
      Connected();
      uint count = 0;
      long bytes = 0;
      Assert.Equal(ServiceCallResult.Success, Admin.GetCount<Backup>(new List<FilterCriterion> {
        new FilterCriterion { Column = ColumnName.Size, Operator = FilterOperator.GreaterOrEqualThan, Value = "120000000" } }, ref count));
      // Three backups are at least 120000000 bytes in size.
      Assert.Equal(3u, count);
      Assert.Equal(ServiceCallResult.Success, Admin.GetTotalBackupBytes(ref bytes));
      Assert.Equal(495000000L, bytes);
    }

    [Fact]
    public void SetBackupEnabled_ChangesTheCompaniesFlags()
    {
      Connected();
      Assert.Equal(ServiceCallResult.Success, Admin.SetBackupEnabled(new List<Company> {
        new Company { Id = 2, BackupEnabled = true }, new Company { Id = 3, BackupEnabled = false } }));
      uint total = 0;
      var enabled = Query<Company>(0, 10, ref total, null, new FilterCriterion { Column = ColumnName.BackupEnabled, Operator = FilterOperator.Equal, Value = "true" });
      // Company 2 is now enabled and company 3 is disabled, so only ids 1 and 2 pass the filter.
      Assert.Equal(new uint[] { 1, 2 }, enabled.Select(c => c.Id));
    }

    [Fact]
    public void Settings_And_BackupFileTypes_RoundTrip()
    {
      Connected();
      var settings = new Settings { DailyBackupEnabled = false, DailyBackupTime = "23:30", RegularBackupEnabled = true, RegularBackupIntervalHours = 6,
        RegularBackupStartingAt = "07:00", DeleteBackupsOlderThanDays = 14, DeleteCheckDataOlderThanDays = 90, BackupDrive = 'D', SpaceLimitGB = 20 };
      Assert.Equal(ServiceCallResult.Success, Admin.SetSettings(settings));
      var read = new Settings();
      Assert.Equal(ServiceCallResult.Success, Admin.GetSettings(ref read));
      // Assert.Equal compares the written and read settings with Equals.
      Assert.Equal(settings, read);
      settings.BackupDrive = 'Z';
      // Changing only the backup drive to 'Z' makes SetSettings fail with SettingsError.
      Assert.Equal(ServiceCallResult.SettingsError, Admin.SetSettings(settings));

      var types = new BackupFileTypes { ReportsEnabled = true, ImagesEnabled = true, HmrcSubmissionsEnabled = true };
      Assert.Equal(ServiceCallResult.Success, Admin.SetBackupTypeSettings(types));
      var readTypes = new BackupFileTypes();
      Assert.Equal(ServiceCallResult.Success, Admin.GetBackupTypeSettings(ref readTypes));
      Assert.Equal(types, readTypes);
    }

    [Fact]
    public void ProxySettings_RoundTrip()
    {
      Connected();
      var proxy = new ProxySettings { UseProxy = true, ProxyAddress = "127.0.0.1:3128", Domain = "OFFICE", UserName = "jo", Password = "pw" };
      Assert.Equal(ServiceCallResult.Success, Admin.SetProxySettings(proxy));
      var read = new ProxySettings();
      Assert.Equal(ServiceCallResult.Success, Admin.GetProxySettings(ref read));
      Assert.Equal(proxy, read);
    }

    [Fact]
    public void GetServerFixedDrives_ListsTheServersDrives()
    {
      Connected();
      // The "X:" entry is replaced, not kept, so the call overwrites the list it is given.
      var drives = new List<string> { "X:" };
      Assert.Equal(ServiceCallResult.Success, Admin.GetServerFixedDrives(ref drives));
      Assert.Equal(new[] { "C:", "D:" }, drives);
    }

    [Fact]
    public void GetConnectedUsers_ListsTheUsers()
    {
      Connected();
      var users = new List<User>();
      Assert.Equal(ServiceCallResult.Success, Control.GetConnectedUsers("localhost", ref users));
      Assert.Equal(new[] { "MANAGER", "CLERK" }, users.Select(u => u.UserName));
      Assert.Equal("PC-OFFICE2", users[1].Client);
      Assert.Equal("Cedar Homes", users[1].CompanyName);
    }

    [Fact]
    public void Notifications_And_ConnectionClosedCallback()
    {
      Connected();
      var received = new List<BackupRestoreNotification>();
      AdminClient.BackupRestoreNotificationDelegate notify = (path, n) => received.Add(n);
      uint observer = 0;
      Assert.Equal(ServiceCallResult.Success, Admin.RegisterBackupRestoreNotifications(notify, ref observer));
      Assert.Equal(ServiceCallResult.Success, Admin.UnregisterBackupRestoreNotifications(observer));
      Assert.Equal(ServiceCallResult.NotFound, Admin.UnregisterBackupRestoreNotifications(observer));
      // Registering and unregistering each send one notification to the delegate, in that order;
      // the failed second unregister sends none.
      Assert.Equal(new[] { BackupRestoreNotification.RegisterBackupRestoreNotifications, BackupRestoreNotification.UnRegisterBackupRestoreNotifications }, received.ToArray());

      // Cleared here because other tests in the same process may already have added ids.
      Closed.Clear();
      // Shutting down the data service closes the admin connection: the callback fires once, and
      // later admin calls return NotConnected.
      Assert.Equal(ServiceCallResult.Success, Control.ShutdownDataService("localhost"));
      Assert.Single(Closed);
      Assert.False(Admin.IsConnected());
      uint count = 0;
      Assert.Equal(ServiceCallResult.NotConnected, Admin.GetCount<Backup>(null, ref count));
      // Reconnecting fails while the service is stopped; the next test's Connected starts it
      // again.
      Assert.Equal(ServiceCallResult.ConnectionError, Admin.Connect("localhost", "Tests"));
    }

    [Fact]
    public void StartShutdownAndStatus()
    {
      Connected();
      var status = ServiceStatus.Unknown;
      Assert.Equal(ServiceCallResult.Success, Control.ShutdownDataService("localhost"));
      Assert.Equal(ServiceCallResult.Success, Control.GetDataServiceStatus("localhost", ref status));
      Assert.Equal(ServiceStatus.Stopped, status);
      // A second shutdown while the service is already stopped returns ServiceError.
      Assert.Equal(ServiceCallResult.ServiceError, Control.ShutdownDataService("localhost"));
      Assert.Equal(ServiceCallResult.Success, Control.StartDataService("localhost"));
      // Only the status read after the restart is checked.
      Control.GetDataServiceStatus("localhost", ref status);
      Assert.Equal(ServiceStatus.Running, status);
    }

    [Theory]
    [InlineData(1, ServiceCallResult.Success)]
    [InlineData(2, ServiceCallResult.ConnectionError)]
    [InlineData(3, ServiceCallResult.AccessDenied)]
    [InlineData(4, ServiceCallResult.DatabaseError)]
    [InlineData(5, ServiceCallResult.NotConnected)]
    [InlineData(6, ServiceCallResult.NotFound)]
    [InlineData(7, ServiceCallResult.SettingsError)]
    [InlineData(8, ServiceCallResult.ServiceError)]
    [InlineData(0, ServiceCallResult.Unsupported)]
    [InlineData(9, ServiceCallResult.Unsupported)]
    public void ToServiceCallResult_MapsTheServiceCodes(int code, ServiceCallResult expected)
    {
      Assert.Equal(expected, AdminClient.ToServiceCallResult(code));
    }
  }
}
