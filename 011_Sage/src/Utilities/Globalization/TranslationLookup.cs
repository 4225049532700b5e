/*
 * Maps source strings to translations for one culture. The table is loaded from a text resource
 * read through the static ResourceManager of the class named by the type's
 * TranslationResourcesAttribute. Each resource line of the form "code;text" becomes an entry, and
 * TranslateString returns null for a code that has no entry.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Globalization;
using System.Reflection;

namespace Sage.Utilities.Globalization
{
    internal class TranslationLookup : ITranslationProvider
    {
        Dictionary<string, string> _oStringTable = new Dictionary<string, string>();
        CultureInfo _oCulture;

        public CultureInfo Culture
        {
            get { return _oCulture; }
            set { _oCulture = value; }
        }

        #region ITranslationProvider Members

        public string TranslateString(string sourceString)
        {
            string translatedString;
            if (_oStringTable.TryGetValue(sourceString, out translatedString))
                return translatedString;
            return null;
        }

        #endregion

        public void LoadFromResource(Type type, string resource)
        {
            // Without a TranslationResourcesAttribute on the type, nothing is loaded and no error
            // is raised.
            TranslationResourcesAttribute[] attributes = (TranslationResourcesAttribute[])type.GetCustomAttributes(typeof(TranslationResourcesAttribute), true);
            if (attributes.Length == 0)
                return;

            LoadFromResource(type, attributes[0].Type, resource);

        }

        private void LoadFromResource(Type type, Type resources, string resource)
        {
            // The resources class must expose a static ResourceManager property, as .resx designer
            // classes do. Without one, loading stops silently.
            PropertyInfo manager = resources.GetProperty("ResourceManager", System.Reflection.BindingFlags.Static|System.Reflection.BindingFlags.Public|System.Reflection.BindingFlags.NonPublic);
            if (manager == null)
                return;

            LoadFromResource(type, (System.Resources.ResourceManager)manager.GetValue(null, null), resource);
        }

        private void LoadFromResource(Type type, System.Resources.ResourceManager resourceManager, string resource)
        {
            // GetString uses the thread's current UI culture, not this lookup's Culture. A missing
            // resource throws, and TranslationManager records that as a load error.
            string content = resourceManager.GetString(resource);
            if (content == null)
                throw new Exception(string.Format("Unable to locate resource '{0}'", resource));

            System.IO.StringReader reader = new System.IO.StringReader(content);
            string line = reader.ReadLine();
            while (line != null)
            {
                AddLineToLookup(line);
                line = reader.ReadLine();
            }
        }

        /// <summary>
        /// Splits each line at its first ';'. Example: "Save;Enregistrer" maps "Save" to
        /// "Enregistrer", and "a;b;c" maps "a" to "b;c". Lines with no ';', a leading ';', or ';'
        /// as the last character are skipped, so every stored text is non-empty. A repeated code
        /// keeps its last text.
        /// </summary>
        private void AddLineToLookup(string line)
        {
            // Locate ;. First occurance
            int separator = line.IndexOf(';');
            if (separator <= 0 || separator >= line.Length - 1) 
            {
                // error
                return;
            }
            
            // Extract the code 
            string code = line.Substring(0, separator);
            
            // Extract text... 
            string text = line.Substring(separator + 1);

            // Save the lookup...
            _oStringTable[code] = text;
        }
    }
}
