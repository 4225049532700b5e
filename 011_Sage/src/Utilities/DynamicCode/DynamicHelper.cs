/*
 * Hands out ModuleBuilder instances for emitting code at runtime from two workers, one persistent
 * and one transient. The caller picks a worker by a flag, or by a type that IsTransientType
 * classifies by where its assembly lives. Save writes the persistent output under a fixed file
 * name.
 */
using System;

using System.IO;
using System.Diagnostics;

using System.Reflection;
using System.Reflection.Emit;

namespace Sage.Utilities.DynamicCode
{
  /// <summary>
  /// A factored utility class to abstract dynamic assembly creation
  /// Common code paths consistently avoid unique naming collisions
  /// 
  /// </summary>
  static public class DynamicHelper
  {
    static DynamicHelperWorker _oPersistentHelper;
    static DynamicHelperWorker _oTransientHelper;

    /// <summary>
    /// Static constructor
    /// </summary>
    static DynamicHelper()
    {
      _oPersistentHelper = new DynamicHelperWorker(false); // isTransient = false
      _oTransientHelper = new DynamicHelperWorker(true);   // isTransient = true
    }

    static public ModuleBuilder GetModuleBuilder()
    {
      return DynamicHelper.GetModuleBuilder(false);
    }

    static public ModuleBuilder GetModuleBuilder(Type type)
    {
      return DynamicHelper.GetModuleBuilder(DynamicHelper.IsTransientType(type));
    }

    static public ModuleBuilder GetModuleBuilder(AppDomain appDomain)
    {
      // The transient module is always returned for this overload.
      return DynamicHelper.GetModuleBuilder(true);
    }

    static public ModuleBuilder GetModuleBuilder(bool isTransient)
    {
      DynamicHelperWorker oHelper;

      // Both branches take the lock on the persistent worker, so lazy re-creation and selection of
      // either worker are serialized.
      lock( _oPersistentHelper ) // lock persistent
      {
        if( isTransient )
        {
          if( _oTransientHelper == null )
            _oTransientHelper = new DynamicHelperWorker(true);

          oHelper = _oTransientHelper;
        }
        else
        {
          if( _oPersistentHelper == null )
            _oPersistentHelper = new DynamicHelperWorker(false);

          oHelper = _oPersistentHelper;
        }

        return oHelper._oModule;
      }
    }

    static public bool IsTransientType(Type type)
    {
      if( type != null )
      {
        try
        {
          // A type whose assembly file exists on disk counts as persistent. Dynamic assemblies
          // throw NotSupportedException for Location and move on to the membership checks.
          if(File.Exists(type.Assembly.Location))
            return false;
        }
        catch (NotSupportedException)
        {
          // CodeBuilder dynamic assemblies have no location! - Light-weight code gen assemblies are transient
        }

        try
        {
          if (_oPersistentHelper != null)
          {
            // The persistent assembly is checked before the transient one, so a type found in it
            // returns false first.
            foreach( Type oPersistentType in _oPersistentHelper._oAssembly.GetTypes() )
            {
              if( oPersistentType == type )
                return false;
            }
          }

          if (_oTransientHelper != null)
          {
            foreach( Type oTransientType in _oTransientHelper._oAssembly.GetTypes() )
            {
              if ( oTransientType == type )
                return true;
            }
          }
        }
        catch
        {
          // iteration may fail because the assembly is being saved or terminated
        }
      }

      // this type is defferred
      return true;
    }

    public static void EnableAssemblyDebugging(AssemblyBuilder assemblyBuilder)
    {
      Type typeDebuggable = typeof(DebuggableAttribute);
      ConstructorInfo constructorCurrent = typeDebuggable.GetConstructor(new Type[] { typeof(DebuggableAttribute.DebuggingModes) });
      // Default combined with DisableOptimizations keeps the JIT from optimizing the emitted code,
      // so a debugger can step through it.
      CustomAttributeBuilder attributeBuilderDebugging = new CustomAttributeBuilder(constructorCurrent, new object[] { DebuggableAttribute.DebuggingModes.Default | DebuggableAttribute.DebuggingModes.DisableOptimizations });
      assemblyBuilder.SetCustomAttribute(attributeBuilderDebugging);
    }

    static public void Save()
    {
      if (_oPersistentHelper != null)
      {
        // Saving goes through the shared ObjectXmlAssemblyWorker under the fixed name
        // "_DynamicHelper.dll", and only when a persistent worker exists.
        ObjectXmlAssemblyWorker worker = ObjectXmlAssemblyWorker.Instance;
        worker.Save("_DynamicHelper.dll");
      }
    }

    /// <summary>
    /// A private worker class to represent a dynamic assembly
    /// This excerpt is useful for multiple emit templates
    /// </summary>
    class DynamicHelperWorker
    {
      public AssemblyBuilder _oAssembly;
      public ModuleBuilder _oModule;

      public DynamicHelperWorker(bool isTransient)
      {
        // The assembly and module come from ObjectXmlAssemblyWorker.Instance rather than being
        // built here.
        _oAssembly = ObjectXmlAssemblyWorker.Instance.GetAssemblyBuilder();
        _oModule = ObjectXmlAssemblyWorker.Instance.GetModuleBuilder();
      }
    }
  }
}
