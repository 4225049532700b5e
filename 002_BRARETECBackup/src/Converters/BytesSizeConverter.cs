/*
 * Formats a bound byte count as text through FileSizeFormatter with the MB unit for WPF bindings;
 * converting back is unsupported.
 */
using BRARETEC.Backup.Utils;
using System;
using System.Globalization;
using System.Windows.Data;

namespace BRARETEC.Backup.Converters
{
	public class BytesSizeConverter : IValueConverter
	{
		public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
		{
			long fileBytes = 0;
			bool includeSize = false;

			// A null or non-boolean parameter leaves includeSize false.
			bool.TryParse(parameter?.ToString(), out includeSize);

			if (long.TryParse(value?.ToString(), out fileBytes))
			{
				return FileSizeFormatter.FormatBytes(fileBytes, includeSize, FileSizeFormatter.SizeEnum.MB, true);
			}

			// Null or non-integer values display as empty text.
			return string.Empty;
		}

		public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
		{
			throw new NotImplementedException();
		}
	}
}
