/*
 * Stores a category term with an optional scheme and label. Several categories may be placed on
 * one method.
 */
namespace Sage.Integration.Messaging.Model
{
    using System;

    // 
    // Summary:
    // Assigns a category with a term, scheme and label to a request target.
    [AttributeUsage(AttributeTargets.Method, AllowMultiple = true)]
    public class ResourceCategoryAttribute : Attribute
    {
        string _strScheme;
        string _strTerm;
        string _strLabel;

        /// <summary>
        /// Scheme and label default to null, not to empty strings, so code that reads them must
        /// check for null.
        /// </summary>
        public ResourceCategoryAttribute(string term)
            : this(term, null)
        {
        }

        /// <summary>
        /// Example: ("sales", "s") stores that term and scheme and leaves Label null.
        /// </summary>
        public ResourceCategoryAttribute(string term, string scheme)
            : this(term, scheme, null)
        {
        }

        public ResourceCategoryAttribute(string term, string scheme, string label)
        {
            _strTerm = term;
            _strScheme = scheme;
            _strLabel = label;
        }

        /// <summary>
        /// All three values are read-only and fixed when the attribute is constructed.
        /// </summary>
        public string Term
        {
            get { return _strTerm; }
        }

        public string Scheme
        {
            get { return _strScheme; }
        }

        public string Label
        {
            get { return _strLabel; }
        }
    }
}
