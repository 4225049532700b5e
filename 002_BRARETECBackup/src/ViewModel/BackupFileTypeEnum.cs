/*
 * Lists the kinds of data a backup can include, each with a Description attribute giving its
 * display label.
 */
using System.ComponentModel;

namespace BRARETEC.Backup.ViewModel
{
	public enum BackupFileTypeEnum
	{
		/// <summary>
		/// Values run from 0 to 8 in order with no gaps.
		/// </summary>
		[Description("Accounts data")]
		AccountsDataEnabled = 0,
		[Description("Transaction Attachments")]
		TransactionAttachmentsEnabled = 1,
		[Description("Reports")]
		ReportsEnabled = 2,
		[Description("Layouts")]
		LayoutsEnabled = 3,
		[Description("Record Attachments")]
		AttachmentsEnabled = 4,
		[Description("Images")]
		ImagesEnabled = 5,
		[Description("Archives")]
		ArchivesEnabled = 6,
		[Description("TMail database")]
		TmailDatabaseEnabled = 7,
		[Description("HMRC submissions")]
		HmrcSubmissionsEnabled = 8,
	}
}
