/*
 * Wraps a single value of any type in one settable property.
 */
namespace BRARETEC.Backup.ArgumentWrappers
{
	public class ArgumentWrapper
	{
		public object Value { get; set; }
	}
}
