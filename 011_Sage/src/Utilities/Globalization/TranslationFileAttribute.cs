/*
 * Declares one translation resource and its culture for a class. TranslationManager builds one
 * lookup per attribute, and when two attributes name the same culture, the one processed later
 * replaces the other.
 */
using System;

namespace Sage.Utilities.Globalization
{
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class TranslationFileAttribute : Attribute
    {
        private string _strResource;
        private string _strCultureName;

        public TranslationFileAttribute(string resource, string cultureName)
        {
            this._strResource = resource;
            this._strCultureName = cultureName;
        }

        public string Resource
        {
            get { return _strResource; }
            set { _strResource = value; }
        }

        public string CultureName
        {
            get { return _strCultureName; }
            set { _strCultureName = value; }
        }
    }
}
