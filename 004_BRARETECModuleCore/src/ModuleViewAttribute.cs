/*
 * Marks a class with a display title, the type of its view model and an optional help address
 * given when it is applied.
 */
using System;

namespace BRARETEC.Module.Core
{
    [AttributeUsage(AttributeTargets.Class)]
    public class ModuleViewAttribute : Attribute
    {
        /// <summary>
        /// When no help address is given, HelpURI holds an empty string rather than null.
        /// </summary>
        public ModuleViewAttribute(string title, Type viewModelType, string helpURI = "")
        {
            Title = title;
            ViewModelType = viewModelType;
            HelpURI = helpURI;
        }
        public string Title { get;private set ;}
        public Type ViewModelType { get; private set;}
        public string HelpURI { get;private set; }
    }
}
