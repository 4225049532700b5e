/*
 * Names an application's default culture. TranslationManager reads the first such attribute, and
 * an invalid or unknown name leaves the application with no default culture.
 */
using System;

namespace Sage.Utilities.Globalization
{
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false)]
    public class DefaultCultureAttribute : Attribute
    {
        private string _strCultureName;

        public DefaultCultureAttribute(string cultureName)
        {
            this._strCultureName = cultureName;
        }

        public string CultureName
        {
            get { return _strCultureName; }
            set { _strCultureName = value; }
        }
    }
}
