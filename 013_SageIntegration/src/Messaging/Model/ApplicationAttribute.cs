/*
 * Marks a class with its application name, stored as the path of a GET target. A class may carry
 * only one.
 */
namespace Sage.Integration.Messaging.Model
{
    using System;

    // 
    // Summary:
    // This attribute class is used to mark an instance of an application.
    // The application address is http://host/instance/contract. 
    // There can only be one of these per class.
    [AttributeUsage(AttributeTargets.Class)]
    public class ApplicationAttribute : RequestTargetAttribute
    {
        public ApplicationAttribute(string name)
            : base(name)
        {
        }

        public string Name
        {
            // Returns the constructor's name argument through the private Path below.
            get { return Path; }
        }

        /// <summary>
        /// These members have no access modifier, so they are private. Code outside the class still
        /// reaches the inherited public Verb, Path and Template.
        /// </summary>
        Sage.Integration.Messaging.Model.RequestVerb Verb
        {
            get { return base.Verb; }
        }

        string Path
        {
            get { return base.Path; }
        }

        string Template
        {
            get { return base.Template; }
        }
    }
}
