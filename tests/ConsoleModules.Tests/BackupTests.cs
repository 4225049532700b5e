/*
 * Exercises the backup module against a live data service client. The shared Control and Data
 * instances here are also used by the data service manager tests. The static constructor points
 * SG50ADMIN_DATA at the data file in the test output folder. Test parallelization is switched off
 * for the whole assembly, because tests share those connections and the IoC container. The date
 * filter test reads the filters through a capturing items provider, the folder tests drive the
 * folder editor view model, and the module test checks that activation connects a disconnected
 * client.
 */
using AccountsAdminDataService.Model;
using AccountsAdminService;
using AccountsAdminService.Interfaces;
using BRARETEC.Backup;
using BRARETEC.Backup.ArgumentWrappers;
using BRARETEC.Backup.ViewModel;
using BRARETEC.Module.Core.Utils;
using Druid.DataVirtualization;
using Druid.MVVM.WPF4.Services;
using Druid.MVVM.WPF4.View;
using GalaSoft.MvvmLight.Ioc;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ConsoleModules.Tests
{
    // The backup module's rules that run without WPF (its message boxes need PresentationFramework,
    // which Mono lacks), over the data service client, teldaLix and the sg50AdminDll stand-in
    // serving sg50admin-data.txt.
    public class BackupTests
    {
        /// <summary>
        /// Shared by every test in this assembly, since the other test class imports them with
        /// using static. Connection state left by one test is therefore what the next one starts
        /// from.
        /// </summary>
        internal static readonly AccountsAdminControlService Control = new AccountsAdminControlService();
        internal static readonly AccountsAdminClientDataService Data = new AccountsAdminClientDataService();

        static BackupTests()
        {
            // Runs on the first use of the class, including when the other test class first reads
            // Data or Control.
            Environment.SetEnvironmentVariable("SG50ADMIN_DATA", Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "sg50admin-data.txt"));
        }

        /// <summary>
        /// Asserts rather than returns, so a test that needs a live data service fails here if
        /// localhost does not accept service version 28.
        /// </summary>
        internal static void Connected()
        {
            Assert.Equal(ServiceResultMessageEnum.Success, Data.Connect_Raw("localhost", 28));
        }

        /// <summary>
        /// Keeps the filters the collection hands over when it asks for a count and reports no
        /// items, so a test can read the filter list the collection last used.
        /// </summary>
        class Provider : IItemsProvider<CheckDataItem>
        {
            public List<FilterDescriptor> Filters;
            public int FetchCount(List<FilterDescriptor> filters) { Filters = filters; return 0; }
            public IList<CheckDataItem> FetchRange(int startIndex, int count, SortDescriptionCollection sort, List<FilterDescriptor> filters) => new List<CheckDataItem>();
        }

        [Fact]
        public void DateFilter_BoundsTheWholeDaysOfThePeriod_AllTimeNone()
        {
            var provider = new Provider();
            var items = new VirtualizingCollection<CheckDataItem>(provider, 10, 1000);
            var now = DateTime.Now;
            // Last calendar day of the current month, e.g. day 30 in a 30-day month, which is the
            // upper bound the month filter must end on.
            var lastDay = new DateTime(now.Year, now.Month, DateTime.DaysInMonth(now.Year, now.Month));

            FilterSetter.SetDateFilter(DateFilterEnum.ThisMonth, items, "Time");
            // Reading Count is what makes the collection call FetchCount here, filling
            // provider.Filters with the filter just set.
            _ = items.Count;
            // For a 30-day month the expected pair is "Time GreaterThanOrEqual yyyy-MM-01 00:00"
            // and "Time LessThanOrEqual yyyy-MM-30 23:59:59.999", so the whole last day is
            // included up to its final millisecond.
            Assert.Equal(new[] { $"Time GreaterThanOrEqual {now:yyyy-MM}-01 00:00", $"Time LessThanOrEqual {lastDay:yyyy-MM-dd} 23:59:59.999" },
                provider.Filters.Select(f => $"{f.Column} {f.Operator} {f.Value}"));

            // AllTime removes every date bound, so the next count fetch sees an empty filter list.
            FilterSetter.SetDateFilter(DateFilterEnum.AllTime, items);
            _ = items.Count;
            Assert.Empty(provider.Filters);

            // The string form uses a half-open day for Today, from midnight up to but not
            // including the next midnight, and defaults the column to DateTime. AllTime gives an
            // empty string.
            Assert.Equal($"DateTime >= {DateTime.Now.Date} and DateTime < {DateTime.Now.Date.AddDays(1)}", DateFilter.GetFilter(DateFilterEnum.Today));
            Assert.Matches("^Created >= .+ and Created <= .+$", DateFilter.GetFilter(DateFilterEnum.ThisWeek, "Created"));
            Assert.Equal(string.Empty, DateFilter.GetFilter(DateFilterEnum.AllTime));
        }

        [Fact]
        public void BackupFolder_IsNormalisedAndMadeByTheService()
        {
            char sep = Path.DirectorySeparatorChar;
            string root = Path.Combine(Path.GetTempPath(), "console-tests-" + Guid.NewGuid().ToString("N"));
            // The doubled trailing separator and the leading separator on the sub folder are there
            // to check the normalisation done by Initialise.
            var args = new BackupLocationArgs { MainBackupLocation = root + sep + sep, BackupLocationSubFolder = sep + "Daily" };
            var vm = new EditBackupFolderViewModel(null, Data);
            bool closeRequested = false;
            vm.RequestClose += (s, e) => closeRequested = true;

            vm.Initialise<object>(null, args);
            // The main location keeps exactly one trailing separator and the sub folder loses its
            // leading one, e.g. "/tmp/x//" and "/Daily" become "/tmp/x/" and "Daily".
            Assert.Equal(root + sep, vm.MainBackupLocation);
            Assert.Equal("Daily", vm.BackupLocationSubFolder);

            // Save creates root/Daily, writes the cleaned sub folder back into the args object
            // given to Initialise, and raises RequestClose.
            vm.SaveCommand.Execute(null);
            Assert.True(Directory.Exists(Path.Combine(root, "Daily")));
            Assert.Equal("Daily", args.BackupLocationSubFolder);
            Assert.True(closeRequested);
            Directory.Delete(root, true);
        }

        [Fact]
        public void BackupFolder_FirstEdit_StartsFromTheServersDrive()
        {
            char sep = Path.DirectorySeparatorChar;
            string root = Path.Combine(Path.GetTempPath(), "console-tests-" + Guid.NewGuid().ToString("N"));
            var vm = new EditBackupFolderViewModel(null, Data);

            // A location with no trailing separator and no sub folder, as on a first edit. A
            // separator is appended and the sub folder stays null rather than becoming an empty
            // string.
            vm.Initialise<object>(null, new BackupLocationArgs { MainBackupLocation = root });
            Assert.Equal(root + sep, vm.MainBackupLocation);
            Assert.Null(vm.BackupLocationSubFolder);
        }

        [Fact]
        public void Module_ActivatedWithAnUnconnectedClient_ConnectsIt_ForTheHealthLogsSettings()
        {
            // Starts disconnected, so the assertion below can only pass if OnActivated makes the
            // connection itself.
            Data.Disconnect();
            // Clears registrations left by other tests, then registers the shared clients and an
            // empty argument list for the view model locator to resolve.
            SimpleIoc.Default.Reset();
            SimpleIoc.Default.Register<IAccountsAdminClientDataService>(() => Data);
            SimpleIoc.Default.Register<IAccountsAdminControlService>(() => Control);
            SimpleIoc.Default.Register(() => new CommandLineArguments(new string[0], new string[0]));

            // Activation is given no navigation service.
            new BackupModule(new ViewModelLocator()).OnActivated(null);
            Assert.True(Data.IsConnected);
            // The settings the health logs page loads when it opens (its view model needs WPF).
            Assert.Equal(0u, Data.LoadSettings(out ServiceResultMessageEnum result).DeleteCheckDataOlderThanDays);
            Assert.Equal(ServiceResultMessageEnum.Success, result);
        }

        /// <summary>
        /// Only the bare local@domain form passes. A display name in angle brackets, a missing @
        /// and an empty string are all rejected.
        /// </summary>
        [Theory]
        [InlineData("ops@example.com", true)]
        [InlineData("Ops <ops@example.com>", false)]
        [InlineData("ops.example.com", false)]
        [InlineData("", false)]
        public void EmailAddress_OnlyAPlainAddressIsAccepted(string address, bool valid)
        {
            Assert.Equal(valid, HelperUtils.IsValidEmail(address));
        }
    }
}
