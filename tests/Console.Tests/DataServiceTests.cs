/*
 * Tests the control and data service clients against a local service on port 28. Its data is read
 * from the file named by the SG50ADMIN_DATA variable. Both clients are static and also used by
 * ModuleCoreTests, and the assembly-wide attribute stops tests running in parallel so they never
 * interleave on those shared connections and data. Each test first calls Connected, which connects
 * the control client, starts the service and connects the data client.
 */
using AccountsAdminService;
using AccountsAdminService.Interfaces;
using AccountsAdminDataService.Model;
using Druid.DataVirtualization;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Console.Tests
{
    // The data and control service clients over teldaLix and the sg50AdminDll stand-in, which
    // serves sg50admin-data.txt and keeps its state for the life of the test process.
    public class DataServiceTests
    {
        /// <summary>
        /// Static, so every test in the process reuses the same connections.
        /// </summary>
        internal static readonly AccountsAdminControlService Control = new AccountsAdminControlService();
        internal static readonly AccountsAdminClientDataService Data = new AccountsAdminClientDataService();

        static DataServiceTests()
        {
            // Set in the static constructor so the variable is in place before any test connects.
            Environment.SetEnvironmentVariable("SG50ADMIN_DATA", Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "sg50admin-data.txt"));
        }

        /// <summary>
        /// The order matters: the control client connects and starts the service before the data
        /// client connects. Start's result is not asserted, so calling Connected while the service
        /// already runs is accepted.
        /// </summary>
        internal static void Connected()
        {
            Assert.Equal(ServiceResultMessageEnum.Success, Control.Connect("localhost", 28, "Tests"));
            Control.Start("localhost");
            Assert.Equal(ServiceResultMessageEnum.Success, Data.Connect_Raw("localhost", 28));
        }

        [Fact]
        public void BackupsPage_IsSortedAndFilteredByTheService()
        {
            Connected();
            // Filtering on DateAndTime with a lower and an upper bound leaves three backups,
            // sorted by size descending; FetchRange(1, 2) returns two rows of that order, ids 11
            // and 12.
            var provider = Data.GetVirtualizationProvider<BackupItem>();
            var sort = new SortDescriptionCollection { new SortDescription("Size", ListSortDirection.Descending) };
            var filters = new List<FilterDescriptor>
            {
                new FilterDescriptor { Column = "DateAndTime", Operator = FilterOperator.GreaterThanOrEqual, Value = "2026-12-15 00:00" },
                new FilterDescriptor { Column = "DateAndTime", Operator = FilterOperator.LessThanOrEqual, Value = "2026-12-16 23:59" }
            };

            var page = provider.FetchRange(1, 2, sort, filters);

            Assert.Equal(3, provider.FetchCount(filters));
            Assert.Equal(new uint[] { 11, 12 }, page.Select(b => b.Id));
            Assert.Equal(new DateTime(2026, 12, 15, 22, 0, 0), page[0].Time);
            Assert.Equal(StatusEnum.Warning, page[0].Status.Status);
            Assert.Equal("Bolt Trading", page[1].CompanyName);
        }

        [Fact]
        public void Settings_RoundTripThroughTheService()
        {
            Connected();
            // Loads, changes four settings, saves, then reloads to prove the changes were stored;
            // DailyBackupAt, left untouched, must keep its stored value.
            var settings = Data.LoadSettings(out var result);
            Assert.Equal(ServiceResultMessageEnum.Success, result);
            Assert.Equal("C:", settings.BackupDrive);
            Assert.Equal(new[] { "C:", "D:" }, settings.AvailableServerDrives);

            settings.BackupDrive = "D:";
            settings.IsRegularBackupEnabled = true;
            settings.DeleteCheckDataOlderThanDays = 7;
            settings.ImagesEnabled = true;
            Data.SaveSettings(settings, out result);
            Assert.Equal(ServiceResultMessageEnum.Success, result);

            var saved = Data.LoadSettings(out result);
            Assert.Equal("D:", saved.BackupDrive);
            Assert.True(saved.IsRegularBackupEnabled);
            Assert.Equal(7u, saved.DeleteCheckDataOlderThanDays);
            Assert.True(saved.ImagesEnabled);
            Assert.Equal("22:00", saved.DailyBackupAt);
        }

        [Fact]
        public void Settings_OnADriveTheServerLacks_AreRefused()
        {
            Connected();
            var settings = Data.LoadSettings(out var result);
            // Q: is not among AvailableServerDrives, so the save is refused with SettingsError.
            settings.BackupDrive = "Q:";
            Data.SaveSettings(settings, out result);
            Assert.Equal(ServiceResultMessageEnum.SettingsError, result);
        }

        [Fact]
        public void Proxy_RoundTripsThroughTheService()
        {
            Connected();
            // result starts as AnError, so a Success can only come from the call writing to its
            // ref parameter.
            var result = ServiceResultMessageEnum.AnError;
            Data.SaveProxySettings(new ProxySettings { UseProxy = true, Address = "http://127.0.0.1:3128", Username = "u", Password = "p", Domain = "d" }, ref result);
            Assert.Equal(ServiceResultMessageEnum.Success, result);

            var proxy = Data.LoadProxySettings(ref result);
            Assert.Equal(ServiceResultMessageEnum.Success, result);
            Assert.True(proxy.UseProxy);
            Assert.Equal(new[] { "http://127.0.0.1:3128", "u", "p", "d" }, new[] { proxy.Address, proxy.Username, proxy.Password, proxy.Domain });
        }

        [Fact]
        public void StopAndStart_ChangeTheServiceStatus()
        {
            Connected();
            // After Shutdown the status reads Stopped, the data client is disconnected and a fresh
            // connect fails with ConnectionError; Start then brings the service back.
            Assert.Equal(ServiceResultMessageEnum.Success, Control.Shutdown("localhost"));
            Assert.Equal(ServiceResultMessageEnum.Success, Control.GetServerStatus("localhost", out var status));
            Assert.Equal(ServiceStatusEnum.Stopped, status);
            Assert.False(Data.IsConnected);
            Assert.Equal(ServiceResultMessageEnum.ConnectionError, Data.Connect_Raw("localhost", 28));

            Assert.Equal(ServiceResultMessageEnum.Success, Control.Start("localhost"));
            Control.GetServerStatus("localhost", out status);
            Assert.Equal(ServiceStatusEnum.Running, status);
            Assert.Equal(ServiceStatusEnum.Started, status);
        }
    }
}
