// Stand-in for the Druid.MVVM.WPF4 library's EnumToDescriptionConverter<T>: binds an enum value
// as its Description text.
using Druid.MVVM.WPF4.Helpers;
using System;
using System.Globalization;
using System.Windows.Data;

namespace Druid.MVVM.WPF4.Converters
{
    public class EnumToDescriptionConverter<T> : IValueConverter where T : struct
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return value is T ? ((Enum)value).GetEnumDescription() : string.Empty;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
