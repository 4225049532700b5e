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
