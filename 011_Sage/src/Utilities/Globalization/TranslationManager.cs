/*
 * Process-wide registry, reached through Current, of translations keyed by an application key.
 * LoadFromType builds an ApplicationTranslation from a type's DefaultCultureAttribute and
 * TranslationFileAttribute entries, replaces any earlier registration for that key, and returns
 * the errors met while loading. Lookups resolve the application, then the table for the requested
 * culture or one of its parents. They return null when any step finds nothing, and also for the
 * default culture. Every access to the application table is locked.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace Sage.Utilities.Globalization
{
    /// <summary>
    /// Contains the manager for the applications translation
    /// </summary>
    public class TranslationManager
    {
        private static TranslationManager _oCurrent = new TranslationManager();
        private Dictionary<string, ApplicationTranslation> _oApplications = new Dictionary<string, ApplicationTranslation>();

        public static TranslationManager Current
        {
            get { return _oCurrent; }
        }

        private IDictionary<string, ApplicationTranslation> Applications
        {
            get { return _oApplications; }
        }

        /// <summary>
        /// Returns null for an unknown key or a culture that resolves to no table. Otherwise it
        /// returns that culture's TranslationLookup.
        /// </summary>
        public ITranslationProvider GetTranslationProvider(string applicationKey, CultureInfo requiredCulture)
        {
            ApplicationTranslation app = GetApplication(applicationKey);

            if (app == null) 
                return null;

            return app.GetLookupForCulture(requiredCulture);
        }

        /// <summary>
        /// Example: key "App" with a "de" table holding "Save;Speichern", asked for "Save" in
        /// "de-AT", walks up to "de" and returns "Speichern". A string missing from that table
        /// returns null.
        /// </summary>
        public string GetLocalizedString(string applicationKey, string originalString, CultureInfo requiredCulture)
        {
            ApplicationTranslation app = GetApplication(applicationKey);
            if (app == null)
                return null;
            TranslationLookup lookup = app.GetLookupForCulture(requiredCulture);
            if (lookup == null)
                return null;
            return lookup.TranslateString(originalString);
        }

        /// <summary>
        /// A null at any step counts as not contained. Empty translations cannot occur because such
        /// lines are skipped at load.
        /// </summary>
        public bool Contains(string applicationKey, string originalString, CultureInfo requiredCulture)
        {
            return GetLocalizedString(applicationKey, originalString, requiredCulture) != null;
        }

        /// <summary>
        /// Loading runs outside the lock, and only the finished object is stored. Errors do not
        /// stop registration: the application is stored with whichever tables loaded.
        /// </summary>
        public Exception[] LoadFromType(string applicationKey, Type type)
        {
            ApplicationTranslation app = new ApplicationTranslation();
            app.DefaultCulture = GetDefaultCulture(type);

            Exception[] errors = LoadTranslationLookups(app, type);

            lock (_oApplications)
            {
                _oApplications[applicationKey] = app;
            }

            return errors;
        }

        /// <summary>
        /// An unknown key is ignored.
        /// </summary>
        public void ClearApplicationFiles(string applicationKey)
        {
            lock (_oApplications)
            {
                if (_oApplications.ContainsKey(applicationKey))
                    _oApplications.Remove(applicationKey);
            }

        }

        private ApplicationTranslation GetApplication(string applicationKey)
        {
            ApplicationTranslation oApp;
            lock (_oApplications)
            {
                if (!_oApplications.TryGetValue(applicationKey, out oApp))
                    oApp = null;
                return oApp;
            }
        }

        /// <summary>
        /// Reads only the first DefaultCultureAttribute. A null or unknown culture name raises an
        /// ArgumentException subtype, which turns into a null default.
        /// </summary>
        private CultureInfo GetDefaultCulture(Type type)
        {
            object[] attributes = type.GetCustomAttributes(typeof(DefaultCultureAttribute), true);
            if (attributes == null || attributes.Length == 0)
                return null;
            DefaultCultureAttribute attr = (DefaultCultureAttribute)attributes[0];
            try
            {
                return CultureInfo.GetCultureInfo(attr.CultureName);
            }
            catch (ArgumentException)
            {
                return null;
            }
        }

        /// <summary>
        /// Each attribute is loaded on its own, so a bad culture name or a missing resource is
        /// collected while the rest continue. The result is an empty array when nothing failed and
        /// is never null.
        /// </summary>
        private Exception[] LoadTranslationLookups(ApplicationTranslation appTranslation, Type type)
        {
            List<Exception> exceptions = null;
            object[] attributes = type.GetCustomAttributes(typeof(TranslationFileAttribute), true);
            if (attributes == null || attributes.Length == 0)
                return new Exception[0];
            // loop all attributes
            foreach (TranslationFileAttribute attr in attributes)
            {
                try
                {
                    TranslationLookup lookup = new TranslationLookup();
                    lookup.Culture = CultureInfo.GetCultureInfo(attr.CultureName);
                    lookup.LoadFromResource(type, attr.Resource);
                    appTranslation.CultureLookups[lookup.Culture] = lookup;
                }
                catch (Exception e)
                {
                    if (exceptions == null)
                        exceptions = new List<Exception>();
                    exceptions.Add(e);
                }
            }
            if (exceptions == null)
                return new Exception[0];
            return exceptions.ToArray();
        }
    }
}
