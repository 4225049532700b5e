namespace Sage.Integration.Client.Properties
{
    internal class Resource
    {
        private static global::System.Resources.ResourceManager resourceMan;

        internal static global::System.Resources.ResourceManager ResourceManager
        {
            get
            {
                if (object.ReferenceEquals(resourceMan, null))
                    resourceMan = new global::System.Resources.ResourceManager("Sage.Integration.Client.Properties.Resource", typeof(Resource).Assembly);
                return resourceMan;
            }
        }

        internal static global::System.Globalization.CultureInfo Culture { get; set; }

        /// <summary>
        ///   Looks up a localized string similar to Unknown.
        /// </summary>
        internal static string Unknown
        {
            get { return ResourceManager.GetString("Unknown", Culture); }
        }

        /// <summary>
        ///   Looks up a localized string similar to Error loading the certificate for {0}: {1}.
        /// </summary>
        internal static string ErrorLoadingCertficiate
        {
            get { return ResourceManager.GetString("ErrorLoadingCertficiate", Culture); }
        }
    }
}
