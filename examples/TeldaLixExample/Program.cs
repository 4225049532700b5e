// Example host for teldaLix: connects to the accounts data service (the sg50AdminDll stand-in reads
// its data from the file named by SG50ADMIN_DATA), queries a page of backups, changes settings and
// starts/stops the service, printing what comes back.
using System;
using System.Collections.Generic;
using teldaLix;

namespace TeldaLixExample
{
  class Program
  {
    static void Main(string[] args)
    {
      // The first argument, when given, names the host used both for both connections and for the
      // service stop, start and status calls.
      string host = args.Length > 0 ? args[0] : "localhost";
      var control = new ControlClient();
      var admin = new AdminClient();
      // Connection results are only printed, and the run goes on whatever they are.
      Console.WriteLine("Control connect: " + control.Connect(host, "TeldaLixExample"));
      Console.WriteLine("Admin connect: " + admin.Connect(host, "TeldaLixExample"));

      var backups = new List<Backup>();
      uint total = 0;
      var sort = new List<SortCriterion> { new SortCriterion { Column = ColumnName.Size, Descending = true } };
      var filter = new List<FilterCriterion> { new FilterCriterion { Column = ColumnName.CompanyId, Operator = FilterOperator.Equal, Value = "1" } };
      // The query asks for backups of company id 1, largest first, with start 1 and count 2; total
      // receives the number of matches and backups receives the page.
      Console.WriteLine("Query backups of company 1 by size, 2 from the 2nd: " + admin.QueryData(1, 2, ref backups, ref total, sort, filter));
      Console.WriteLine("  " + total + " match");
      foreach (var b in backups)
        Console.WriteLine("  " + b.Id + " " + b.CompanyName + " " + b.Time + " " + b.BackupPath + " " + b.SizeBytes + " " + b.BackupStatus);

      var settings = new Settings();
      // The current settings are read first, so fields not changed below, such as the daily backup
      // flag, go back to the service as they were.
      admin.GetSettings(ref settings);
      Console.WriteLine("Settings: daily " + settings.DailyBackupEnabled + " at " + settings.DailyBackupTime + ", drive " + settings.BackupDrive + ", limit " + settings.SpaceLimitGB + " GB, reached " + settings.LimitReached);
      settings.DailyBackupTime = "23:30";
      settings.BackupDrive = 'D';
      settings.SpaceLimitGB = 1;
      Console.WriteLine("Set settings: " + admin.SetSettings(settings));
      // Reading the settings again shows what the service actually kept after SetSettings.
      admin.GetSettings(ref settings);
      Console.WriteLine("Settings: daily " + settings.DailyBackupEnabled + " at " + settings.DailyBackupTime + ", drive " + settings.BackupDrive + ", limit " + settings.SpaceLimitGB + " GB, reached " + settings.LimitReached);

      // status starts as Unknown, so that value is printed if the status call does not set it.
      var status = ServiceStatus.Unknown;
      Console.WriteLine("Stop: " + control.ShutdownDataService(host));
      control.GetDataServiceStatus(host, ref status);
      // The admin connection state is printed after the stop to show whether that connection
      // outlives the service.
      Console.WriteLine("Status: " + status + ", admin connected: " + admin.IsConnected());
      Console.WriteLine("Start: " + control.StartDataService(host));
      control.GetDataServiceStatus(host, ref status);
      Console.WriteLine("Status: " + status);
    }
  }
}
