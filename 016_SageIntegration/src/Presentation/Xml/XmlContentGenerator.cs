/*
 * Builds and caches a compiled action processor that renders a feed entry as presentation XML.
 * Cache entries are keyed by entry type, presentation name, schema type and culture. GenerateXml
 * looks up or creates the cached instance under a lock, then renders outside the lock with a fresh
 * XmlGeneratorContext. The compiled processor is therefore shared between requests, while output
 * state is not. Load must run before Generate.
 */
using System;
using System.Collections.Generic;

using Sage.Common.Actions;
using Sage.Common.Syndication;
using Sage.Integration.Messaging.Model;
using Sage.Utilities.Globalization;
using Sage.Integration.Presentation.Model;

namespace Sage.Integration.Presentation.Xml
{
    public static class XmlContentGenerator
    {
        internal class XmlContentGeneratorInstance
        {
            public XmlContentGeneratorInstance()
            {
            }

            /// <summary>
            /// Each call creates its own context, so concurrent calls on one shared instance write
            /// to separate buffers.
            /// </summary>
            public string Generate(IRequest request, FeedEntry feedEntry, MediaType mediaType)
            {
                XmlGeneratorContext context = new XmlGeneratorContext(_oActions, request, feedEntry, mediaType);

                // With no processor the output holds only the empty presentation wrapper written
                // by GetOutput.
                if (_oProcessor != null)
                {
                    object obj = feedEntry;

                    // When the actions name a detached property, that property's value is rendered
                    // instead of the entry, matching the type the processor was compiled for in
                    // Load.
                    if (_oActions.DetachedProperty != null)
                        obj = _oActions.DetachedProperty.GetValue(feedEntry, null);

                    _oProcessor.Process(obj, context, null);
                }

                return context.GetOutput();
            }

            public void Load(FeedEntry feedEntry, String name, PresentationSchemaType schemaType, String applicationKey, System.Globalization.CultureInfo culture)
            {
                _oActions = PresentationManager.GetActions(feedEntry, name, schemaType);
                ITranslationProvider translationProvider = TranslationManager.Current.GetTranslationProvider(applicationKey, culture);
                IObjectActionBuilder builder = new XmlGeneratorActionProcessor(translationProvider);
                // The processor is compiled for the detached property's type when one exists,
                // otherwise for the entry's runtime type.
                _oProcessor = ActionProcessor.GetProcessor(_oActions.Actions.Array, _oActions.DetachedProperty != null ? _oActions.DetachedProperty.PropertyType : feedEntry.GetType(), typeof(XmlGeneratorActionProcessor), builder);
            }

            private PresentationActions _oActions;
            private IActionProcessor _oProcessor;
        }

        static XmlContentGenerator()
        {
            _oInstances = new Dictionary<string, XmlContentGeneratorInstance>(StringComparer.InvariantCultureIgnoreCase);
        }

		public static String GenerateXml(IRequest request, FeedEntry feedEntry, String name, PresentationSchemaType schemaType)
		{
            return GenerateXml(request, feedEntry, name, schemaType, MediaType.XHTML);
        }
        public static String GenerateXml(IRequest request, FeedEntry feedEntry, String name, PresentationSchemaType schemaType, MediaType mediaType)
        {
            XmlContentGeneratorInstance instance;

            lock (_oInstances)
            {
                // A null or empty name becomes "default", and a null culture falls back to the
                // invariant culture.
                string key = GetKey(feedEntry, name, schemaType, request.Response.Culture);

                if (!_oInstances.TryGetValue(key, out instance))
                {
                    instance = new XmlContentGeneratorInstance();
                    // Loading inside the lock keeps two threads from building the same key at
                    // once.
                    instance.Load(feedEntry, name, schemaType, request.Uri.Product, request.Response.Culture);
                    _oInstances[key] = instance;
                }
            }

            return instance.Generate(request, feedEntry, mediaType);
        }

        private static string GetKey(FeedEntry feedEntry, string name, PresentationSchemaType schemaType, System.Globalization.CultureInfo culture)
        {
              // After the dot, the parts follow each other with no separator until the dash. For
              // example, type "A.B", no name and culture en-GB give the assembly name, then
              // ".A.Bdefault", the schema type, then "-en-GB".
              return String.Format("{0}.{1}{2}{3}-{4}", 
                   feedEntry.GetType().Assembly.FullName,
                   feedEntry.GetType().FullName,
                   String.IsNullOrEmpty(name) ? "default" : name,
                   schemaType,
                   culture ?? System.Globalization.CultureInfo.InvariantCulture);
        }

        #region Variables
        static Dictionary<string, XmlContentGeneratorInstance> _oInstances;
        #endregion
    }
}
