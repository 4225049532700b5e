/*
 * Declares the value types and enums exchanged with the native library: backup file-type flags,
 * proxy and backup settings, backup and restore notification kinds, service status and call
 * results.
 */
namespace teldaLix
{
  public struct BackupFileTypes
  {
    public bool AccountsDataEnabled;
    public bool ReportsEnabled;
    public bool LayoutsEnabled;
    public bool AttachmentsEnabled;
    public bool ImagesEnabled;
    public bool ArchivesEnabled;
    public bool TmailDatabaseEnabled;
    public bool HmrcSubmissionsEnabled;
  }

  public enum BackupRestoreNotification
  {
    BeginRestoreNotification,
    BeginBackupNotification,
    EndRestoreNotification,
    EndBackupNotification,
    RegisterBackupRestoreNotifications,
    UnRegisterBackupRestoreNotifications,
    PreBackupNotification,
    PostRestoreNotification,
    JobTimedOut
  }

  public struct ProxySettings
  {
    public bool UseProxy;
    public string ProxyAddress;
    public string Domain;
    public string UserName;
    public string Password;
  }
}

namespace teldaLix
{
  /// <summary>
  /// Members keep default numbering, so each value equals the native code ToServiceCallResult maps
  /// to it: Unsupported is 0, Success 1 and ServiceError 8.
  /// </summary>
  public enum ServiceCallResult
  {
    Unsupported,
    Success,
    ConnectionError,
    AccessDenied,
    DatabaseError,
    NotConnected,
    NotFound,
    SettingsError,
    ServiceError
  }

  /// <summary>
  /// Cast from the native status number, from 0 Unknown through 4 Running.
  /// </summary>
  public enum ServiceStatus
  {
    Unknown,
    Stopped,
    Starting,
    Stopping,
    Running
  }

  /// <summary>
  /// Time fields are passed to native code as ANSI strings, and the uint fields are sent as int.
  /// </summary>
  public struct Settings
  {
    public bool DailyBackupEnabled;
    public string DailyBackupTime;
    public bool RegularBackupEnabled;
    public uint RegularBackupIntervalHours;
    public string RegularBackupStartingAt;
    public uint DeleteBackupsOlderThanDays;
    public uint DeleteCheckDataOlderThanDays;
    public char BackupDrive;
    public uint SpaceLimitGB;
    public bool LimitReached;
  }
}
