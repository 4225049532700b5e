/*
 * Caches PresentationActions by instance type, name and schema type, and drops entries when
 * MetadataManager reports a cache change. On a miss, GetActions loads actions and falls back to
 * the Summary schema and then to default actions. It also records each cached name per type, so
 * the change handler can rebuild the keys it must remove. Both paths lock the same dictionary.
 */
using System;
using System.Collections.Generic;
using System.Reflection;

using Sage.Common.Metadata;

using Sage.Integration.Presentation.Model;
using Sage.Integration.Diagnostics;



namespace Sage.Integration.Presentation
{
	public static class PresentationManager
	{ 
		private static Dictionary<string, PresentationActions> _oActions;
		/// <summary>
		/// Records names per type for invalidation; entries are never removed, so later removals
		/// may simply find no key.
		/// </summary>
		private static Dictionary<Type , List<string>> _oTypeNameCache;

		static PresentationManager()
		{
			MetadataManager.CacheChanged += new MetadataManager.CacheChangedHandler( MetadataManager_CacheChanged );

			_oActions = new Dictionary<string, PresentationActions>(StringComparer.InvariantCultureIgnoreCase);
			_oTypeNameCache = new Dictionary<Type, List<string>>();
		}

		/// <summary>
		/// A given type loses only its Edit and Summary keys for each recorded name; a null type
		/// clears every action entry.
		/// </summary>
		static void MetadataManager_CacheChanged( object sender, Type type )
		{
			lock ( _oActions )
			{
				if ( type != null)
				{
					List<string> oNames;

					if ( _oTypeNameCache.TryGetValue( type, out oNames ) )
					{
						foreach ( string sName in oNames )
						{
							string sEditKey = FormKeyName( type, sName, PresentationSchemaType.Edit );
							string sSummaryKey = FormKeyName( type, sName, PresentationSchemaType.Summary );
							PresentationActions oActions;

							if ( _oActions.TryGetValue( sEditKey, out oActions ) )
								_oActions.Remove( sEditKey );

							if ( _oActions.TryGetValue( sSummaryKey, out oActions ) )
								_oActions.Remove( sSummaryKey );
						}
					}
				}
				else
					_oActions.Clear();
			}
		}

		static string FormKeyName( Type type, string name, PresentationSchemaType schemaType )
		{
			// A null or empty name maps to ".default", giving e.g. "Asm.Ns.Order..defaultEdit";
			// the schema type name is appended with no separator.
			return type.Assembly.FullName + "." + type.FullName + "." + ( String.IsNullOrEmpty( name ) ? ".default" : name ) + schemaType;
		}

		public static PresentationActions GetActions( object instance, string name, PresentationSchemaType schemaType )
		{
			lock (_oActions)
			{
				Type type = instance.GetType();
				string sKey = FormKeyName(type, name, schemaType);
				PresentationActions oActions;

				if ( _oActions.TryGetValue( sKey, out oActions ) == false )
				{
					oActions = new PresentationActions();

					// Load's return value alone decides caching; an uncachable result is still
					// returned to the caller.
					bool bCachable = oActions.Load(instance, name, schemaType);

					if (oActions.Actions == null)
					{
						// The recursive call re-enters the lock on the same thread, since Monitor
						// locks are reentrant, and may cache the Summary entry itself. Its result
						// is then also cached under this key.
						if (schemaType != PresentationSchemaType.Summary)
							oActions = PresentationManager.GetActions(instance, name, PresentationSchemaType.Summary); // this is recursive
						else
							oActions.BuildDefaultActions(type, schemaType);
					}

					if (bCachable)
					{
						_oActions[sKey] = oActions;

						List<string> oNames;

						if (_oTypeNameCache.TryGetValue(type, out oNames) == false)
						{
							oNames = new List<string>();
						}

						if (oNames.Contains(name) == false)
							oNames.Add(name);

						_oTypeNameCache[type] = oNames;
					}
				}

				return oActions;
			}
		}
	}
}
