/*
 * Describes a contract that a class implements, by name, version and title, with a description and
 * namespaces that can be set as named arguments. AllowMultiple lets one class declare several
 * contracts. The shorter constructors chain into the three-argument one and fill in version "1.0"
 * and an empty title.
 */
namespace Sage.Integration.Messaging.Model
{
    using System;

    ///<summary>
    /// Provides information about the specific contract being implemented.
    ///</summary>
    [AttributeUsage(AttributeTargets.Class, 
        AllowMultiple = true)]
    public class ContractAttribute : Attribute 
    {
        private string _strName;
        private string _strVersion;
        private string _strTitle;
        /// <summary>
        /// No constructor sets Description, Namespace or BaseNamespace, so they stay null unless
        /// they are supplied as named arguments on the attribute.
        /// </summary>
        private string _strDescription;
        private string _strNamespace;
        private string _strBaseNamespace;

        /// <summary>
        /// Create a new contract instance.
        /// </summary>
        /// <param name="name">The contract name.</param>
        public ContractAttribute(string name) : 
            this(name, "1.0") { }

        /// <summary>
        /// Create a new contract instance.
        /// </summary>
        /// <param name="name">The contract name.</param>
        /// <param name="version">The contract version.</param>
        public ContractAttribute(string name, string version) :
            this(name, version, string.Empty) { }

        /// <summary>
        /// Create a new contract instance.
        /// </summary>
        /// <param name="name">The contract name.</param>
        /// <param name="version">The contract version.</param>
        /// <param name="title">The title.</param>
        public ContractAttribute(string name, string version, string title)
        {
            // Example: [Contract("orders")] arrives here with name "orders", version "1.0" and an
            // empty title. A null name is stored as given.
            _strName = name;
            _strVersion = version;
            _strTitle = title;
        }

        /// <summary>
        /// Every property has a setter, so a named argument can override even a value passed to the
        /// constructor.
        /// </summary>
        public string Name
        {
            get { return _strName; }
            set { _strName = value; }
        }

        public string Version
        {
            get { return _strVersion; }
            set { _strVersion = value; }
        }

        public string Title
        {
            get { return _strTitle; }
            set { _strTitle = value; }
        }

        public string Description
        {
            get { return _strDescription; }
            set { _strDescription = value; }
        }

        public string Namespace
        {
            get { return _strNamespace; }
            set { _strNamespace = value; }
        }

        public string BaseNamespace
        {
            get { return _strBaseNamespace; }
            set { _strBaseNamespace = value; }
        }
    }
}
