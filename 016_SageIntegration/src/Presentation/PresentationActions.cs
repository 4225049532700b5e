using System;
using System.Xml;
using System.Xml.XPath;
using System.Collections.Generic;
using System.IO;
using System.Resources;
using System.Reflection;
using Sage.Integration.Presentation.Model;
using Sage.Common.Actions;
using Sage.Common.Metadata;
using Sage.Common.Metadata.Model;
using Sage.Common.Syndication;
using Sage.Utilities.DynamicCode;
using Sage.ObjectStore.Metadata;
using Sage.Integration.Server.Properties;
namespace Sage.Integration.Presentation
{
    /// <summary>
    /// Describes how the presentation api maps between SPE schema and object model.
    /// </summary>
    public class PresentationActions
    {
        #region Nested Types

        /// <summary>
        /// Defines constants used in the xml parsing for easier maintenance.
        /// </summary>
        private class XmlConstants
        {
            public const string Schema = "SPESchema";
            public const string Actions = "actions";
            public const string Category = "category";
            public const string TitleAction = "title";
            public const string LabelAction = "label";
            public const string LinkLabelAction = "linkLabel";
            public const string GroupAction = "group";
            public const string ButtonAction = "button"; 
        }

        #endregion

        #region Static Members
        
        /// <summary>
        /// The type initializer registers the tag-to-type mapping before the first instance or
        /// static use. Feed link labels are not registered here.
        /// </summary>
        static PresentationActions()
        {
            ActionLoader.RegisterAction("title", typeof(TitleAction));
            ActionLoader.RegisterAction("label", typeof(LabelAction));
            ActionLoader.RegisterAction("linkLabel", typeof(LinkLabelAction));
            ActionLoader.RegisterAction("button", typeof(ButtonAction));
        }
        #endregion

        #region Fields

        private string _strCategory;
        private Actions _oActions;
        private ISMERuntimeObjectProperty _oMetaData;
        private PropertyInfo _oDetachedProperty;

        #endregion

        #region Constructors

        /// <summary>
        /// Creates a new <c>PresentationActions</c>.
        /// </summary>
        public PresentationActions()
        {
        }

        #endregion

        #region Public Properties

        /// <summary>
        /// Gets the category for these actions.
        /// </summary>
        public string Category
        {
            get { return _strCategory; }
            set { _strCategory = value; }
        }

        /// <summary>
        /// Gets one or more presentation actions associated with this source.
        /// </summary>
        public Actions Actions
        {
            get { return _oActions; }
            set { _oActions = value; }
        }

        /// <summary>
        /// Gets metadata about the source runtime object.
        /// </summary>
        public ISMERuntimeObjectProperty MetaData
        {
            get { return _oMetaData; }
        }

        /// <summary>
        /// Gets a potential detached property from the source runtime object
        /// that can be used to detach the "real" runtime object.
        /// </summary>
        public PropertyInfo DetachedProperty
        {
            get { return _oDetachedProperty; }
        }

        #endregion

        #region Public Methods
        #endregion

        #region Internal Methods

        /// <summary>
        /// Loads presentation actions from a specific instance.
        /// </summary>
        /// <param name="instance">The Instance being evaluated.</param>
        /// <returns>If the instance requires rigging.</returns>
        internal bool Load(object instance, String name, PresentationSchemaType schemaType)
        {
            Type runtimeType = instance.GetType();
            bool bRequiresRig = false;

            _oMetaData = MetadataManager.GetMetadata(runtimeType);
            
            // Try to determine schema from type definition.
            foreach (object oAttribute in runtimeType.GetCustomAttributes(typeof(PresentationSchemaAttribute), true))
            {
                PresentationSchemaAttribute oSchema = (PresentationSchemaAttribute)oAttribute;
                // An empty or null name matches the first attribute of the requested schema type.
                // Resource lookup failures throw from LoadFromResource.
                if (oSchema.Type == schemaType && (String.IsNullOrEmpty(name) || oSchema.Name == name))
                {
                    LoadFromResource(runtimeType, oSchema.Resource);
                    if (_oActions != null)
                    {
                        bRequiresRig = true;
                        break;
                    }
                }
            }

            // Otherwise, find schema via this type's properties.
            if (_oActions == null)
            {
                foreach (PropertyInfo oProperty in runtimeType.GetProperties(BindingFlags.Public | BindingFlags.Static | BindingFlags.Instance))
                    foreach (object oAttribute in oProperty.GetCustomAttributes(typeof(PresentationSchemaAttribute), true))
                    {
                        PresentationSchemaAttribute oSchema = (PresentationSchemaAttribute)oAttribute;
                        if (oSchema.Type == schemaType && _oActions == null)
                        {
                            // get property value.
                            MethodInfo oGet = oProperty.GetGetMethod();
                            // Static getters are invoked with a null target. The getter may return
                            // an Actions instance directly or XML text to parse.
                            object oSchemaSource = oGet.Invoke(oGet.IsStatic ? null : instance, new object[] { });

                            if (((_oActions = oSchemaSource as Actions) == null) && oSchemaSource is string)
                                LoadFromText((string)oSchemaSource);

                            if (_oActions != null)
                            {
                                // A schema found through a property requires rigging only when the
                                // property is static. A schema from a type attribute always does.
                                bRequiresRig = oGet.IsStatic;
                                break;
                            }
                        }

                        // break as we found a result.
                        if (_oActions != null)
                        {
                            break;
                        }
                    }
            }

            // Hook up metadata and confirm if the property is static
            if (_oActions != null)
            {
                bool bHeader = false;
                foreach (PresentationAction itm in _oActions)
                {
                    // Exactly one action is given ItemBreak: the first whose type is exactly
                    // LabelAction. Subclasses are skipped by the exact type test.
                    if (itm.GetType() == typeof(LabelAction) && !bHeader)
                    {
                        bHeader = true;
                        ((LabelAction)itm).ItemBreak = true;
                    }
                    itm.SetMetaData(_oMetaData);
                }
            }

            return bRequiresRig;
        }

        /// <summary>
        /// Build default actions for a runtime object based off the metadata.
        /// </summary>
        /// <param name="type">Type to evaluate</param>
        internal void BuildDefaultActions(Type type, PresentationSchemaType schemaType)
        {
            // Determine detached property from the observed type (if any).
            XmlDetachedPayloadAttribute[] oDetachedAttribs = (XmlDetachedPayloadAttribute[])type.GetCustomAttributes(typeof(XmlDetachedPayloadAttribute), true);
            if (oDetachedAttribs.Length > 0)
            {
                _oDetachedProperty = type.GetProperty(oDetachedAttribs[0].Property);
                // With a detached payload, actions are built for the property's type instead.
                // GetProperty returning null would throw on the next line.
                type = _oDetachedProperty.PropertyType;
            }

            _oMetaData = MetadataManager.GetMetadata(type);

            // Iterate through all types, and properties, pulling all public ones.
            List<Sage.Common.Actions.Action> oActions = new List<Sage.Common.Actions.Action>();
            foreach (TypeHolder oType in MetadataManager.GetTypes(type))
                foreach (PropertyHolder oProperty in oType)
                {
                    // Bypass any property that is not valid or an overridden property.
                    if (oProperty.IsOverriden || !oProperty.IsValid || 
                         (!oType.Type.IsSealed && Sage.Common.Syndication.Common.IsFrameworkNamespace(oProperty.Namespace)) || 
                          oProperty.Precedence == 0 || TypeInfoHelper.IsCollectionType(oProperty) || 
                         typeof(IFeed).IsAssignableFrom(oProperty.PropertyType))
                        continue;

                    // Determine property name.
                    string strPropName = oProperty is ReflectionPropertyHolder ?
                                            ((ReflectionPropertyHolder)oProperty).PropertyInfo.Name :
                                            oProperty.Name;

                    // Create default action.
                    LabelAction oLabel;

                    // Things that are Uri processed in the URI are Link actions.
                    if (oProperty.Property is ISMEUriProperty)
                    {
                        var oLink = new LinkLabelAction();
                        oLabel = oLink;
                    }

                    // Object runtime objects are deciphered from existing data.
                    else if (oProperty.Property is ISMERuntimeObjectProperty)
                    {
                        // bypass submember payloads.
                        if (_oDetachedProperty != null)
                            continue;

                        // Create a feed link.
                        var oLink = new FeedLinkLabelAction();
                        oLabel = oLink;

                        // Determine full payload path.
                        oLink.PayloadPath = ((ISMEProperty)oType.Metadata).Name + @"\" + strPropName;
                    }

                    // Anything else is basic.
                    else
                    {
                        oLabel = new LabelAction();
                    }

                    // Setup page value using name.
                    oLabel.Value = String.Format("{0}{1}{2}", "{", strPropName, "}");
                    oLabel.Label = oProperty.Property.Label;

                    // Setup precedence of the item.
                    oLabel.Precedence = oProperty.Precedence;
                    // Every default action gets ItemBreak, so each one is numbered on render.
                    oLabel.ItemBreak = true;

                    // Set metadata for label.
                    oLabel.SetMetaData(oType.Metadata);

                    // Process label.
                    oActions.Add(oLabel);
                }


            _oActions = new Actions(oActions.ToArray());
        }
        #endregion

        #region Private Methods
        /// <summary>
        /// Loads the resources from a type.
        /// </summary>
        /// <param name="type">Type that defines the attribute.</param>
        /// <param name="resource">Resource key to load.</param>
        private void LoadFromResource(Type type, string resource)
        {
            // Find the resource manager for the type.
            ResourceManagerAttribute[] oResources = (ResourceManagerAttribute[])type.GetCustomAttributes(typeof(ResourceManagerAttribute), true);
            // Types without a ResourceManagerAttribute load nothing, and _oActions stays null.
            if (oResources.Length == 0) return;

            LoadFromResource(type, oResources[0].Type, resource);
        }

        /// <summary>
        /// Loads the resources from a type.
        /// </summary>
        /// <param name="type">Type that defines the attribute.</param>
        /// <param name="resources">Type that defines the resource manager.</param>
        /// <param name="resource">Resource key to load.</param>
        private void LoadFromResource(Type type, Type resources, string resource)
        {
            // Find the resource manager for this resources type.
            PropertyInfo oInfo = resources.GetProperty("ResourceManager", BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Static);
            if (oInfo == null) return;

            LoadFromResource(type, (ResourceManager)oInfo.GetValue(null, null), resource);
        }

        /// <summary>
        /// Loads the resources from a type.
        /// </summary>
        /// <param name="type">Type that defines the attribute.</param>
        /// <param name="resourceManager">Instance of the resource manager to use.</param>
        /// <param name="resource">Resource key to load.</param>
        private void LoadFromResource(Type type, ResourceManager resourceManager, string resource)
        {
            string strResource = resourceManager.GetString(resource);
            // A missing resource key is an error rather than a silent miss.
            if (strResource == null) throw new ArgumentException(String.Format(Server.Properties.Resources.ErrorLoadResource, resource, resourceManager.GetType().FullName));
            LoadFromText(strResource);
        }

        /// <summary>
        /// Loads a series of presentation actions.
        /// </summary>
        /// <param name="text">Text to load.</param>
        private void LoadFromText(string text)
        {
            // Load from resource.
            using (StringReader stringReader = new StringReader(text))
            using (XmlReader reader = XmlReader.Create(stringReader))
            {
                // Grab first node.
                while (reader.Read())
                {
                    // Bypass nodes we don't need.
                    if (reader.NodeType == XmlNodeType.Whitespace || reader.NodeType == XmlNodeType.EndElement)
                        continue;

                    // Only the schema root and the actions element are handled. ActionLoader.Load
                    // consumes the actions subtree from the same reader.
                    switch (reader.LocalName)
                    {
                        // Load presentation schema root.
                        case XmlConstants.Schema:
                            if (reader.MoveToAttribute(XmlConstants.Category))
                                _strCategory = reader.Value;

                            break;

                        // Load actions.
                        case XmlConstants.Actions:
                            _oActions = ActionLoader.Load(reader);
                            break;
                    }
                }
                reader.Close();
            }
        }
        #endregion
    }
}
