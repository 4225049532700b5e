/*
 * Tests command-line parsing, the user item's time texts and the list screens' sorting. The list
 * tests build BackupList over the data client shared with DataServiceTests, after Connected, so
 * they page through the same backups. Refresh loads the list; SortCommand.Execute switches or
 * flips the sorted column. Each change reaches SaveSort as a "Column_Direction" string, and
 * LoadSort feeds a saved string back on start.
 */
using AccountsAdminDataService.Model;
using BRARETEC.Module.Core.Utils;
using BRARETEC.Module.Core.ViewModel;
using System;
using System.ComponentModel;
using System.Threading;
using Xunit;

namespace Console.Tests
{
    public class ModuleCoreTests
    {
        [Fact]
        public void CommandLine_GivesServerAndModule()
        {
            // The switch is matched whatever its case (/S), and the second array names the
            // switches that must appear.
            var args = new CommandLineArguments(new[] { "/S:localhost", "/m:Backup" }, new[] { "s" });
            Assert.True(args.AreValid);
            Assert.Equal("localhost", args.Server);
            Assert.Equal("Backup", args.Module);
        }

        /// <summary>
        /// Rows: a value with an extra colon, the required s switch missing, and s given twice.
        /// </summary>
        [Theory]
        [InlineData("/s:host:1")]
        [InlineData("/m:Backup")]
        [InlineData("/s:a", "/s:b")]
        public void CommandLine_Malformed_MissingOrRepeated_IsInvalid(params string[] argv)
        {
            Assert.False(new CommandLineArguments(argv, new[] { "s" }).AreValid);
        }

        [Fact]
        public void UserItem_TimeOnline_CountsFromLogin()
        {
            // Login 2 hours, 5 minutes and 30 seconds ago; in the hour range only hours and
            // minutes are shown.
            var user = new UserItem { LoginTime = DateTime.Now.AddHours(-2).AddMinutes(-5).AddSeconds(-30) };
            Assert.Equal("2 Hours, 5 Minutes", user.TimeOnline);
        }

        /// <summary>
        /// The two largest units are shown: 45 s gives seconds only; 60 s gives minutes and
        /// seconds; 3600 s gives hours and minutes; 90061 s (1 day, 1 hour, 1 minute, 1 second)
        /// gives days and hours. A unit of 1 or 0 takes the singular form.
        /// </summary>
        [Theory]
        [InlineData(45, "45 Seconds")]
        [InlineData(60, "1 Minute, 0 Second")]
        [InlineData(3600, "1 Hour, 0 Minute")]
        [InlineData(90061, "1 Day, 1 Hour")]
        public void UserItem_ReadableTimespan_TakesTheFormatOfItsRange(int seconds, string expected)
        {
            Assert.Equal(expected, new UserItem().GetReadableTimespan(TimeSpan.FromSeconds(seconds)));
        }

        // A backups list as the console's list screens make it, over the data service.
        class BackupList : SimpleListViewModel<BackupItem>
        {
            /// <summary>
            /// Holds the sort string, both what LoadSort hands back and what SaveSort last
            /// received.
            /// </summary>
            public string Saved;

            /// <summary>
            /// CompanyName sorts with Time as its secondary sort; Time maps to DateAndTime and is
            /// the default, descending; FileSize maps to Size; Status is not sortable.
            /// </summary>
            public BackupList(string saved) : base(null, DataServiceTests.Data)
            {
                Saved = saved;
                ColumnInfo.Add(new ColumnInfo { PropertyName = "CompanyName", CanSort = true, SecondarySort = "Time" });
                ColumnInfo.Add(new ColumnInfo { PropertyName = "Time", DatabaseColumnName = "DateAndTime", CanSort = true, IsDefaultSort = true, SortDirection = ListSortDirection.Descending });
                ColumnInfo.Add(new ColumnInfo { PropertyName = "FileSize", DatabaseColumnName = "Size", CanSort = true });
                ColumnInfo.Add(new ColumnInfo { PropertyName = "Status" });
            }

            public override string LoadSort() => Saved;
            public override void SaveSort(string sortString) => Saved = sortString;

            // The first row, once its page has come in from the service.
            public BackupItem First()
            {
                // Items[0] stays null until its page arrives from the service; SpinUntil polls for
                // up to 5 seconds and the assertion fails if it never comes.
                Assert.True(SpinWait.SpinUntil(() => Items[0] != null, 5000));
                return Items[0];
            }
        }

        [Fact]
        public void ListSort_ClickedColumn_OrdersTheServicePageAndIsSaved()
        {
            DataServiceTests.Connected();
            var list = new BackupList(null);
            list.Refresh();
            // The default sort, Time descending, puts id 13 first and is saved as Time_Descending.
            Assert.Equal(13u, list.First().Id);          // default: Time descending
            Assert.Equal("Time_Descending", list.Saved);

            // A first click on a new column sorts it ascending; clicking the same column again
            // flips it to descending.
            list.SortCommand.Execute("FileSize");
            Assert.Equal("FileSize_Ascending", list.Saved);
            Assert.Equal(12u, list.First().Id);

            list.SortCommand.Execute("FileSize");
            Assert.Equal("FileSize_Descending", list.Saved);
            Assert.Equal(13u, list.First().Id);
        }

        /// <summary>
        /// Rows: a full string is restored; an empty direction after the underscore means
        /// ascending; an unknown column, or a name with an extra underscore, falls back to the
        /// default Time descending.
        /// </summary>
        [Theory]
        [InlineData("CompanyName_Descending", "CompanyName", ListSortDirection.Descending)]
        [InlineData("CompanyName_", "CompanyName", ListSortDirection.Ascending)]
        [InlineData("Missing_Ascending", "Time", ListSortDirection.Descending)]
        [InlineData("Company_Name_Ascending", "Time", ListSortDirection.Descending)]
        public void ListSort_SavedSort_IsRestoredOrFallsBackToTheDefault(string saved, string column, ListSortDirection direction)
        {
            DataServiceTests.Connected();
            var list = new BackupList(saved);
            list.Refresh();
            Assert.Equal(column, list.InitialSortedColumn.PropertyName);
            // SortDirection is nullable, and a null is counted as ascending.
            Assert.Equal(direction, list.InitialSortedColumn.SortDirection ?? ListSortDirection.Ascending);
        }

        [Fact]
        public void ListSort_SecondaryColumnFollows_AndUnsortableColumnIsIgnored()
        {
            DataServiceTests.Connected();
            var list = new BackupList("CompanyName_Descending");
            list.Refresh();
            var helper = new GridViewSortHelper(list);
            // The helper's sort lists CompanyName, then DateAndTime, the database column of its
            // secondary Time.
            Assert.Equal(new[] { "CompanyName", "DateAndTime" }, new[] { helper.Sort[0].PropertyName, helper.Sort[1].PropertyName });

            // Status is not sortable, so the click changes nothing: the saved string stays, Status
            // keeps a null direction and CompanyName stays descending.
            list.SortCommand.Execute("Status");
            Assert.Equal("CompanyName_Descending", list.Saved);
            Assert.Null(list.ColumnInfo[3].SortDirection);
            Assert.Equal(ListSortDirection.Descending, list.ColumnInfo[0].SortDirection);
        }

        [Fact]
        public void ListSort_ListWithNoDefaultColumn_CanStillBeSorted()
        {
            DataServiceTests.Connected();
            var list = new BackupList(null);
            // With no default column, the list still gets a SortCommand, and a first click sorts
            // FileSize ascending.
            list.ColumnInfo[1].IsDefaultSort = false;
            list.Refresh();
            Assert.NotNull(list.SortCommand);

            list.SortCommand.Execute("FileSize");
            Assert.Equal("FileSize_Ascending", list.Saved);
            Assert.Equal(12u, list.First().Id);
        }
    }
}
