/*
 * Holds one application's translation tables by culture, along with its default culture.
 * GetLookupForCulture returns null for a null or default culture. Otherwise it walks from the
 * culture up through its parents to the invariant culture and returns the first table found.
 * Example: with only "fr" loaded, "fr-CA" gets the "fr" table; with no match at any level it gets
 * null.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace Sage.Utilities.Globalization
{
    internal class ApplicationTranslation
    {
        private Dictionary<CultureInfo, TranslationLookup> _oCultureLookups = new Dictionary<CultureInfo, TranslationLookup>();
        private CultureInfo _oDefaultCulture;

        public CultureInfo DefaultCulture
        {
            get { return _oDefaultCulture; }
            set { _oDefaultCulture = value; }
        }

        public IDictionary<CultureInfo, TranslationLookup> CultureLookups
        {
            get { return _oCultureLookups; }
        }

        public TranslationLookup GetLookupForCulture(CultureInfo culture)
        {
            if (culture == null || culture.Equals(DefaultCulture) || _oCultureLookups == null)
                return null;
            
            TranslationLookup lookup = null;

            _oCultureLookups.TryGetValue(culture, out lookup); // try to get without iterating on parents
            while (lookup == null && !culture.Equals(CultureInfo.InvariantCulture))
            {
                culture = culture.Parent;
                _oCultureLookups.TryGetValue(culture, out lookup);
            }

            return lookup;
        }
    }
}
