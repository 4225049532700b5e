/*
 * Looks up types by name and creates instances of them, and provides one shared system web proxy
 * that carries the current user's credentials. Lookups try the standard resolver first, then an
 * assembly found for the name, and last an assembly file given as a hint. CreateInstance builds on
 * that chain, so any type it can resolve can be created.
 */
using System;
using System.Reflection;
using System.Net;

namespace Sage.Utilities
{
  public static class TypeHelper
  {
    static public Type GetType(Assembly assembly, string name)
    {
      // The direct lookup is tried first. The scan of every type compares full names exactly and
      // returns the first match, or null if there is none.
      Type oType = assembly.GetType(name);
      
      if( oType == null )
      {
        foreach( Type oLooseType in assembly.GetTypes() )
        {
          if( oLooseType.FullName == name )
          {
            oType = oLooseType;
            break;
          }
        }
      }

      return oType;
    }

    static public Type GetType(AppDomain appDomain, string name)
    {
      Type oType = null;
      try
      {
        // This resolves assembly-qualified names and types in mscorlib or the calling assembly;
        // any exception is swallowed so the lookup can go on.
        oType = Type.GetType(name); // search executing assembly first (mscorlib, etc)
      }
      catch
      {
      }

      if( oType != null )
        return oType;

      Assembly oAssembly = AssemblyHelper.LoadAssemblyFromType(appDomain, name);
      if( oAssembly == null ) return null;
      // The assembly part is cut off before the lookup, so "Ns.Foo, MyLib" becomes "Ns.Foo".
      int iIndex = name.IndexOf(',');
      if (iIndex != -1) name = name.Substring(0, iIndex);
      return oAssembly.GetType(name);
    }

    static public Type GetType(AppDomain appDomain, string name, string filenameHint)
    {
      Type oType = GetType(appDomain, name);
      if (oType != null) return oType;
      // The hint is used only when the name alone could not be resolved, and a null or empty hint
      // ends the lookup with null.
      if (String.IsNullOrEmpty(filenameHint)) return null;
      Assembly oAssembly = AssemblyHelper.LoadAssemblyFromFile(appDomain, filenameHint);
      if (oAssembly == null) return null;
      int iIndex = name.IndexOf(',');
      if (iIndex != -1) name = name.Substring(0, iIndex);
      return oAssembly.GetType(name);
    }

    static public object CreateInstance(AppDomain appDomain, string name)
    {
      return CreateInstance(appDomain, name, null);
    }

    static public object CreateInstance(AppDomain appDomain, string name, string filenameHint)
    {
      Type oType = GetType(appDomain, name, filenameHint); 
      // Activator.CreateInstance needs a public parameterless constructor and throws otherwise. An
      // unresolved type gives null.
      if( oType != null )
        return Activator.CreateInstance(oType);

      return null;
    }
  }

  public static class WebProxyHelper
  {

    static public IWebProxy DefaultProxy = null;

    /// <summary>
    /// Runs once, before the first use of DefaultProxy. It prefers the system proxy with the
    /// current user's default credentials and falls back to WebRequest.DefaultWebProxy.
    /// </summary>
    static WebProxyHelper()
    {
      DefaultProxy = WebRequest.GetSystemWebProxy();
      if( DefaultProxy != null )
      {
        DefaultProxy.Credentials = CredentialCache.DefaultCredentials;
      }
      else
      {
        if( DefaultProxy == null )
          DefaultProxy = WebRequest.DefaultWebProxy;
      }
    }
  }
}
