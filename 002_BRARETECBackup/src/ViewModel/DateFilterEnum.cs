/*
 * Date ranges, from today to all time, each labelled by a Description attribute.
 */
using System.ComponentModel;

namespace BRARETEC.Backup.ViewModel
{
	public enum DateFilterEnum
	{
		[Description("Today")]
		Today = 0,
		[Description("This week")]
		ThisWeek = 1,
		[Description("This month")]
		ThisMonth = 2,
		[Description("This year")]
		ThisYear = 3,
		[Description("All time")]
		AllTime = 4,
	}
}
