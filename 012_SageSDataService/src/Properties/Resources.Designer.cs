namespace Sage.SData.Service.Properties {
    using System;
    
    
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Resources.Tools.StronglyTypedResourceBuilder", "4.0.0.0")]
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    internal class Resources {
        
        private static global::System.Resources.ResourceManager resourceMan;
        
        private static global::System.Globalization.CultureInfo resourceCulture;
        
        internal Resources() {
        }
        
        internal static global::System.Resources.ResourceManager ResourceManager {
            get {
                if (object.ReferenceEquals(resourceMan, null)) {
                    resourceMan = new global::System.Resources.ResourceManager("Sage.SData.Service.Properties.Resources", typeof(Resources).Assembly);
                }
                return resourceMan;
            }
        }
        
        internal static global::System.Globalization.CultureInfo Culture {
            get {
                return resourceCulture;
            }
            set {
                resourceCulture = value;
            }
        }

        internal static string ErrorBothPortsTheSame {
            get {
                return ResourceManager.GetString("ErrorBothPortsTheSame", resourceCulture);
            }
        }

        internal static string ErrorCouldntFindCertificate {
            get {
                return ResourceManager.GetString("ErrorCouldntFindCertificate", resourceCulture);
            }
        }

        internal static string ErrorExceptionCaught {
            get {
                return ResourceManager.GetString("ErrorExceptionCaught", resourceCulture);
            }
        }

        internal static string ErrorNoCertificateSpecified {
            get {
                return ResourceManager.GetString("ErrorNoCertificateSpecified", resourceCulture);
            }
        }

        internal static string ErrorNoPortEnabled {
            get {
                return ResourceManager.GetString("ErrorNoPortEnabled", resourceCulture);
            }
        }

        internal static string ErrorRequestFormatUnknown {
            get {
                return ResourceManager.GetString("ErrorRequestFormatUnknown", resourceCulture);
            }
        }

        internal static string ErrorShutdownException {
            get {
                return ResourceManager.GetString("ErrorShutdownException", resourceCulture);
            }
        }

        internal static string ErrorStartupException {
            get {
                return ResourceManager.GetString("ErrorStartupException", resourceCulture);
            }
        }

        internal static string ErrorUnknownVerb {
            get {
                return ResourceManager.GetString("ErrorUnknownVerb", resourceCulture);
            }
        }

        internal static string ErrorUri {
            get {
                return ResourceManager.GetString("ErrorUri", resourceCulture);
            }
        }

        internal static string ErrorVerb {
            get {
                return ResourceManager.GetString("ErrorVerb", resourceCulture);
            }
        }
    }
}
