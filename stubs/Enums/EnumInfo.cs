// Stand-in for the Enums library's EnumInfo<T>: an enum value paired with its Description text,
// for lists of options.
using System;
using System.ComponentModel;
using System.Linq;

namespace Enums
{
    public class EnumInfo<T> where T : struct
    {
        public EnumInfo(T value)
        {
            Value = value;
            var attribute = typeof(T).GetField(value.ToString())?.GetCustomAttributes(typeof(DescriptionAttribute), false).FirstOrDefault() as DescriptionAttribute;
            Description = attribute?.Description ?? value.ToString();
        }

        public T Value { get; }
        public string Description { get; }

        public override string ToString()
        {
            return Description;
        }
    }
}
