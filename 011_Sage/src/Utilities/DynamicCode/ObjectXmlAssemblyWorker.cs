/*
 * Keeps one process-wide worker that hands out dynamic assembly and module builders keyed by a
 * file name, saves a built assembly to disk, and creates an instance of a type from a saved file.
 * The key comes from State: ObjectXmlHelper sets State.AssemblyFileLocation, which derives
 * AssemblyFileName, and clears it on dispose. When no name is set, GUID-based default names fixed
 * for the worker are used. GetModuleBuilder creates the assembly builder on demand. Builders are
 * cached in static dictionaries, each locked while in use.
 */
using System;
using System.Collections.Generic;
using System.Reflection.Emit;
using System.Reflection;
using System.Diagnostics;
using System.IO;

namespace Sage.Utilities.DynamicCode
{
    /// <summary>
    /// Works with DynamicAssemblies in DynamicmethodsCacheContext ObjectXml helper cases
    /// </summary>
    public sealed partial class ObjectXmlAssemblyWorker
    {
        /// <summary>
        /// Workaround to avoid saving into GAC or CDF
        /// </summary>
        private readonly string defaultAssemblyName = "Assembly" + Guid.NewGuid().ToString("N") + CommonHelper.DllExtension;
        /// <summary>
        /// Workaround to avoid saving into GAC or CDF
        /// </summary>
        private readonly string defaultModuleName = "Module" + Guid.NewGuid().ToString("N") + CommonHelper.DllExtension;

        /// <summary>
        /// When set, each new assembly builder gets a Debuggable attribute and each module is
        /// defined with symbol emission.
        /// </summary>
        private static bool _emitSymbols = true;

        #region Singleton Instance
        /// <summary>
        /// Since the worker is a singleton, a location set by one helper is seen by every caller
        /// until Clear resets it.
        /// </summary>
        private ObjectXmlHelperState _objectXmlHelperState;
        private ObjectXmlAssemblyWorker()
        {
            Initialize();
        }

        /// <summary>
        /// Entries are never removed, so each name maps to one builder for the lifetime of the
        /// process.
        /// </summary>
        private static readonly Dictionary<string, AssemblyBuilder> _assemblyNameToAssemblyBuilder = new Dictionary<string, AssemblyBuilder>();
        /// <summary>
        /// Keyed by State.AssemblyFileName, or by the default module name when none is set.
        /// </summary>
        private static readonly Dictionary<string, ModuleBuilder> _assemblyNameToModuleBuilder = new Dictionary<string, ModuleBuilder>();
        private static readonly ObjectXmlAssemblyWorker _instance = new ObjectXmlAssemblyWorker();
        public static ObjectXmlAssemblyWorker Instance
        {
            get { return _instance; }
        }
        #endregion

        /// <summary>
        /// Inits the ObjectXmlHelper state.
        /// </summary>
        private void Initialize()
        {
            this._objectXmlHelperState = new ObjectXmlHelperState();
        }

        /// <summary>
        /// Gets the state object.
        /// </summary>
        /// <value>The state.</value>
        public ObjectXmlHelperState State
        {
            get { return this._objectXmlHelperState; }
        }

        /// <summary>
        /// Example: after ObjectXmlHelper("bin/Out"), the key is "Out" plus the DLL extension. The
        /// first call defines a RunAndSave assembly with that name, and later calls return the same
        /// builder.
        /// </summary>
        public AssemblyBuilder GetAssemblyBuilder()
        {
            lock (_assemblyNameToAssemblyBuilder)
            {
                AssemblyBuilder assemblyBuilder = null;
                string assemblyFileName = this.State.AssemblyFileName;

                if (string.IsNullOrEmpty(assemblyFileName))
                    assemblyFileName = this.defaultAssemblyName;

                if (!_assemblyNameToAssemblyBuilder.TryGetValue(assemblyFileName, out assemblyBuilder))
                {
                    AssemblyName assemblyName = new AssemblyName();
                    assemblyName.Name = assemblyFileName;
                    // RunAndSave lets generated types run at once and still be written to disk
                    // later by Save.
                    assemblyBuilder = AppDomain.CurrentDomain.DefineDynamicAssembly(assemblyName, AssemblyBuilderAccess.RunAndSave);

                    if (_emitSymbols)
                        EnableAssemblyDebugging(assemblyBuilder);

                    _assemblyNameToAssemblyBuilder[assemblyFileName] = assemblyBuilder;
                } // if..else

                return assemblyBuilder;
            } // locker
        }

        public ModuleBuilder GetModuleBuilder()
        {
            lock (_assemblyNameToModuleBuilder)
            {
                ModuleBuilder moduleBuilder = null;

                string moduleName = this.State.AssemblyFileName;

                if (string.IsNullOrEmpty(moduleName))
                    moduleName = this.defaultModuleName;

                if (!_assemblyNameToModuleBuilder.TryGetValue(moduleName, out moduleBuilder))
                {
                    // This is the only place both locks are held, always the module lock first and
                    // then the assembly lock.
                    AssemblyBuilder assemblyBuilder = this.GetAssemblyBuilder();

                    if (null != assemblyBuilder)
                        moduleBuilder = assemblyBuilder.DefineDynamicModule(assemblyBuilder.GetName().Name, assemblyBuilder.GetName().Name, _emitSymbols);

                    _assemblyNameToModuleBuilder[moduleName] = moduleBuilder;
                } // if..else

                return moduleBuilder;
            } // locker
        }

        /// <summary>
        /// Saves the builder registered under the location's file name into the current directory,
        /// then moves the file to the location if the two differ. Example: "out/My" saves "My" plus
        /// the extension, deletes any existing target, creates "out" if needed and moves the file
        /// there. Nothing happens for an unregistered name. UnauthorizedAccessException is
        /// swallowed, and other exceptions reach the caller.
        /// </summary>
        public void Save(string assemblyFileLocation)
        {
            lock (_assemblyNameToAssemblyBuilder)
            {
                try
                {
                    string assemblyName = this.State.GetAssemblyFileName(assemblyFileLocation);
                    if (string.IsNullOrEmpty(assemblyName))
                        assemblyName = this.defaultAssemblyName;
                    AssemblyBuilder assemblyBuilder = null;
                    if (_assemblyNameToAssemblyBuilder.TryGetValue(assemblyName, out assemblyBuilder))
                    {
                        // If a file with that name already exists, it is not saved again, and that
                        // existing file is the one moved.
                        if (!File.Exists(assemblyName))
                            assemblyBuilder.Save(assemblyName);

                        if (!string.IsNullOrEmpty(assemblyFileLocation) && assemblyName.Trim() != assemblyFileLocation.Trim())
                        {
                            if (File.Exists(assemblyFileLocation))
                                File.Delete(assemblyFileLocation);

                            string assemblyDirectory = Path.GetDirectoryName(assemblyFileLocation);
                            if (!string.IsNullOrEmpty(assemblyDirectory) && !Directory.Exists(assemblyDirectory))
                                Directory.CreateDirectory(assemblyDirectory);

                            File.Move(assemblyName, assemblyFileLocation);
                        } // if..
                    } // if..
                } // try
                catch (UnauthorizedAccessException)
                { /*Yes, we need this here as saving dlls to the gac generates this exception*/ }
            } // locker
        }

        /// <summary>
        /// Loads the assembly from State.AssemblyFileLocation, falling back to the bare file name,
        /// and returns a new instance made by the named type's parameterless constructor. Any
        /// failure, or an empty location, yields null.
        /// </summary>
        public object GetObjectType(string objectXmlName)
        {
            if (!string.IsNullOrEmpty(this.State.AssemblyFileLocation))
            {
                object result = null;
                try
                {
                    Assembly obj_assembly = null;

                    try
                    {
                        obj_assembly = Assembly.LoadFrom(this.State.AssemblyFileLocation);
                    } // try
                    catch
                    {
                        obj_assembly = Assembly.LoadFrom(this.State.AssemblyFileName);
                    } // catch

                    Type objXmlType = obj_assembly.GetType(objectXmlName);

                    result = Activator.CreateInstance(objXmlType);
                } // try
                catch
                { } // catch

                return result;
            } // if

            return null;
        }

        private static void EnableAssemblyDebugging(AssemblyBuilder assemblyBuilder)
        {
            // add a [Debuggable(DebuggableAttribute.DebuggingModes.Default | DebuggableAttribute.DebuggingModes.DisableOptimizations)]
            // so that the symbols created are debuggable by the debugger
            // and so that the JIT doesn't eliminate the locals (make them readonly)
            ConstructorInfo constructorInfo = typeof(DebuggableAttribute).GetConstructor(new Type[] { typeof(DebuggableAttribute.DebuggingModes) });
            // DisableOptimizations keeps locals visible to the debugger, and Default enables
            // tracking so the emitted symbols can be used.
            CustomAttributeBuilder customAttributeBuilder = new CustomAttributeBuilder(constructorInfo, new object[] { DebuggableAttribute.DebuggingModes.Default | DebuggableAttribute.DebuggingModes.DisableOptimizations });
            assemblyBuilder.SetCustomAttribute(customAttributeBuilder);
        }
    }
}
