/*
 * Names the class whose static ResourceManager supplies translation text. TranslationLookup uses
 * the first such attribute found on the type.
 */
using System;

namespace Sage.Utilities.Globalization
{
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false)]
    public class TranslationResourcesAttribute: Attribute
    {
        private Type _oType;

        public TranslationResourcesAttribute(Type type)
        {
            this._oType = type;
        }

        public Type Type
        {
            get { return _oType; }
        }
    }
}
