/*
 * Deletion periods with Description labels.
 */
using System.ComponentModel;
namespace BRARETEC.Backup.ViewModel
{
	public enum DeletionEnum
	{
		/// <summary>
		/// Values count days, so month is 30 and Never is 0.
		/// </summary>
		[Description("Never delete")]
		Never = 0,
		[Description("1 day")]
		day = 1,
		[Description("1 week")]
		week = 7,
		[Description("1 month")]
		month = 30,
		[Description("1 year")]
		year = 365
	}
}
