/*
 * Adds the server ("s") and module ("m") switches to the generic argument parser. The module value
 * is captured once, when the object is built.
 */
namespace BRARETEC.Module.Core.Utils
{
    public class CommandLineArguments : CommandLineArgumentsBase
    {
        public const string SERVER = "s";
        public const string MODULE = "m";

        private string _module = string.Empty;

        public CommandLineArguments(string[] args, string[] mandatoryKeys)
            : base(args, mandatoryKeys)
        {
            SetAppView();
        }

        private void SetAppView()
        {
            // The module value is copied only once, here. When the switch is absent, Module stays
            // an empty string.
            if (this.Exists(MODULE))
            {
                _module = this[MODULE];
            }
        }

        public string Server
        {
            get { return this[SERVER]; }
            // The protected indexer stores the key exactly as given; "s" is already lowercase, so
            // later lookups still find it.
            set { this[SERVER] = value; }
        }

        public string Module => _module;

    }
}
