// Stand-in for the outside actions library's loader (Sage.Common.Actions): builds actions from
// XML, one registered action type per element name, attributes handed to the action, nested
// elements as its children.
using System;
using System.Collections.Generic;
using System.Xml;

namespace Sage.Common.Actions
{
    public static class ActionLoader
    {
        private static readonly Dictionary<string, Type> _oNameToType = new Dictionary<string, Type>();

        public static void RegisterAction(string name, Type type)
        {
            lock (_oNameToType)
                _oNameToType[name] = type;
        }

        /// <summary>Loads the elements inside the reader's current element; stops on its end tag.</summary>
        public static Actions Load(XmlReader reader)
        {
            return new Actions(LoadChildren(reader));
        }

        private static Action[] LoadChildren(XmlReader reader)
        {
            List<Action> actions = new List<Action>();
            if (reader.IsEmptyElement)
                return actions.ToArray();
            int depth = reader.Depth;
            while (reader.Read() && !(reader.NodeType == XmlNodeType.EndElement && reader.Depth == depth))
            {
                if (reader.NodeType != XmlNodeType.Element)
                    continue;
                Type type;
                lock (_oNameToType)
                    if (!_oNameToType.TryGetValue(reader.LocalName, out type))
                        throw new XmlException(String.Format("No action is registered for the element '{0}'.", reader.LocalName));
                Action action = (Action)Activator.CreateInstance(type);
                if (reader.MoveToFirstAttribute())
                {
                    do
                        action.LoadAttribute(reader.LocalName, reader.Value);
                    while (reader.MoveToNextAttribute());
                    reader.MoveToElement();
                }
                Action[] children = LoadChildren(reader);
                if (children.Length > 0)
                    action.Children = children;
                actions.Add(action);
            }
            return actions.ToArray();
        }
    }
}
