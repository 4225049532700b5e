/*
 * Pairs a main backup location with a subfolder name, both as strings.
 */
namespace BRARETEC.Backup.ArgumentWrappers
{
	class BackupLocationArgs
	{
		public string MainBackupLocation { get; set; }
		public string BackupLocationSubFolder { get; set; }
	}
}
