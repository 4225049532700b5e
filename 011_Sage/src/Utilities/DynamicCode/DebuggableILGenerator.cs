/*
 * Wraps a Reflection.Emit ILGenerator so each instruction is passed through unchanged and, when a
 * machine-wide registry switch is on, is also written out as a readable listing line. The static
 * constructor reads the switch once, when the type is first used. The instance constructor then
 * creates the listing writer and the label and local name maps, writes a header describing the
 * method, and attaches parameter names. Labels and locals defined through this wrapper get unique
 * symbolic names, which later Emit, MarkLabel and EmitWriteLine calls look up. With the switch
 * off, the maps and listing stay null, and every call only forwards, except AddComment, which does
 * nothing.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Win32;

namespace Sage.Utilities.DynamicCode
    {
    // Read configuration from registry for debugable code button data
    public class DebuggableILGenerator : IILGenerator
        {
        /// <summary>
        /// Registry path under HKEY_LOCAL_MACHINE and the value name that turn listing output on.
        /// </summary>
        private const string ConfigurationKey = @"SOFTWARE\Sage\SData";
        private const string EnableCodeGenerationValue = "EnableCodeGeneration";
        /// <summary>
        /// Process-wide switch set by the static constructor. Every instance checks it before
        /// touching the listing or the name maps, and those exist only if the switch was true when
        /// the instance was built.
        /// </summary>
        internal static bool EnableCodeGeneration;

        private ILGenerator _oILGenerator;
        private DynamicSourceFile _oSource;
        /// <summary>
        /// Maps each label to its listing name. Names are unique within this generator, so branch
        /// targets read without ambiguity.
        /// </summary>
        private Dictionary<Label, string> _oLabelNames;
        /// <summary>
        /// Maps each local to its listing name. It is kept apart from the label map, so a local and
        /// a label may share a name.
        /// </summary>
        private Dictionary<LocalBuilder, string> _oLocalNames;

        private const string SolidLine = "***********************************************************************";

        static DebuggableILGenerator()
            {
            #region Read Debug Configuration Data
            // Defaults to off, so a missing key, a missing value or an unparsable value all leave
            // listing disabled.
            EnableCodeGeneration = false;
            RegistryKey oConfiguration = Registry.LocalMachine.OpenSubKey(ConfigurationKey);
            if (oConfiguration != null)
                {
                object oButtonValue = oConfiguration.GetValue(EnableCodeGenerationValue);
                // A DWORD value arrives as Int32: 0 means off and any other number means on. Any
                // other non-null value is parsed with Boolean.TryParse, so "True" or "false" in
                // any letter case work, but the string "1" fails to parse and reads as off.
                if (oButtonValue is Int32)
                    EnableCodeGeneration = (((int) oButtonValue == 0) ? (false) : (true));
                else if (!(oButtonValue == null))
                    {
                    if (Boolean.TryParse(oButtonValue.ToString(), out EnableCodeGeneration) == false)
                        EnableCodeGeneration = false;
                    }
                oConfiguration.Close();
                }
            #endregion
            }

        public DebuggableILGenerator(ILGenerator ilGenerator, object signature, Type[] parameterTypes, string[] parameterNames) : 
            this (ilGenerator, signature, parameterTypes, parameterNames, null)
            {
            }

        public DebuggableILGenerator(ILGenerator ilGenerator, object signature, Type[] parameterTypes, string[] parameterNames, ModuleBuilder moduleBuilder)
            {
            // The underlying generator is kept whatever the switch says, because all emitted IL
            // goes to it.
            _oILGenerator = ilGenerator;

            if (EnableCodeGeneration)
                {
                // Built only when listing is on. The helpers that write lines or look up names
                // assume these are non-null, so they run only behind the same check.
                _oSource = new DynamicSourceFile(DynamicHelper.GetModuleBuilder()); 
                _oLabelNames = new Dictionary<Label, string>();
                _oLocalNames = new Dictionary<LocalBuilder, string>();
                // The header is written first so it comes before any instruction lines from later
                // Emit calls.
                WriteHeaderBlock(signature, parameterTypes, parameterNames);
                
                // Attaches the given parameter names to the method or constructor being built.
                DefineParameterNames(signature, parameterNames);
                }
            }

        /// <summary>
        /// Writes a description framed by two solid lines. Method builders and dynamic methods show
        /// return type, declaring type, name and parameters; constructors show declaring type, name
        /// and parameters; any other object shows its ToString; then come the attributes.
        /// Attributes stay Public when the signature is some other kind or null.
        /// </summary>
        private void WriteHeaderBlock(object signature, Type[] parameterTypes, string[] parameterNames)
            {
            WriteInfoLine(0, SolidLine);

            string sParameterList;
            MethodAttributes nAttributes = MethodAttributes.Public;

            // Only null types produce the placeholder text; names passed without types are left
            // out of the header.
            if (parameterTypes == null)
                sParameterList = "<parameter types unknown>";
            else
                sParameterList = GetParameterList(parameterTypes, parameterNames);

            if (signature is MethodBuilder)
                {
                MethodBuilder oMethodBuilder = (MethodBuilder)signature;
                WriteInfoLine(0, "{0} {1}.{2}({3})", oMethodBuilder.ReturnType, oMethodBuilder.DeclaringType.FullName, oMethodBuilder.Name, sParameterList);
                nAttributes = oMethodBuilder.Attributes;
                }
            else if (signature is DynamicMethod)
                {
                DynamicMethod oDynamicMethod = (DynamicMethod)signature;
                // A dynamic method may have no declaring type; the type part is then left empty,
                // giving a header such as "System.Int32 .Sum(System.Int32 a)".
                WriteInfoLine(0, "{0} {1}.{2}({3})", oDynamicMethod.ReturnType, (oDynamicMethod.DeclaringType != null) ? oDynamicMethod.DeclaringType.FullName : String.Empty, oDynamicMethod.Name, sParameterList);
                nAttributes = oDynamicMethod.Attributes;
                }
            else if (signature is ConstructorBuilder)
                {
                ConstructorBuilder oConstructorBuilder = (ConstructorBuilder)signature;
                WriteInfoLine(0, "{0}.{1}({2})", oConstructorBuilder.DeclaringType.FullName, oConstructorBuilder.Name, sParameterList);
                nAttributes = oConstructorBuilder.Attributes;
                }
            else if (signature != null)
                WriteInfoLine(0, "{0} ({1})", signature.ToString(), sParameterList);
            else
                WriteInfoLine(0, "Unknown method type");

            WriteInfoLine(0, "Attributes: {0}", nAttributes);
            WriteInfoLine(0, SolidLine);
            }

        /// <summary>
        /// Pairs types and names by position. For example, types {Int32, String} with names {"a",
        /// "b"} give "System.Int32 a, System.String b"; types alone give "System.Int32 ,
        /// System.String " with a space after each type; names alone give "a, b".
        /// </summary>
        private string GetParameterList(Type[] parameterTypes, string[] parameterNames)
            {
            StringBuilder oParameterList;
            int nCount;
            
            if (parameterTypes == null && parameterNames == null)
                return "<parameter details unknown>";

            // When both arrays are given they must be the same length. Otherwise
            // InvalidOperationException is thrown, and it reaches the caller of the constructor.
            if ((parameterTypes != null && parameterNames != null) && parameterNames.Length != parameterTypes.Length)
                throw new InvalidOperationException("The number of parameter types does not match the number of parameter names.");

            oParameterList = new StringBuilder();
            // Whichever array is present sets the count; at least one of them is non-null at this
            // point.
            nCount = (parameterTypes != null) ? parameterTypes.Length : parameterNames.Length;
            for (int i = 0; i < nCount; i++)
                {
                if (i > 0)
                    oParameterList.Append(", ");
                if (parameterTypes != null)
                    oParameterList.AppendFormat("{0} ", parameterTypes[i]);
                if (parameterNames != null)
                    oParameterList.AppendFormat("{0}", parameterNames[i]);
                }

            return oParameterList.ToString();
            }

        /// <summary>
        /// Both writers pass the underlying generator along with the text and differ only in the
        /// boolean flag: true for instruction lines, false for header, block, label and comment
        /// lines.
        /// </summary>
        private void WriteSourceLine(int indent, string format, params object[] args)
            {
            _oSource.WriteLine(_oILGenerator, true, indent, format, args);
            }

        private void WriteInfoLine(int indent, string format, params object[] args)
            {
            _oSource.WriteLine(_oILGenerator, false, indent, format, args);
            }

        /// <summary>
        /// Joins full type names with ", ". Null or empty input gives an empty string.
        /// </summary>
        private string GetTypeList(Type[] types)
            {
            StringBuilder sList;
            bool bFirst;
            if (types == null || types.Length == 0)
                return String.Empty;

            sList = new StringBuilder();
            bFirst = true;
            foreach (Type oType in types)
                {
                if (bFirst)
                    bFirst = false;
                else
                    sList.Append(", ");
                sList.Append(oType.FullName.ToString());
                }

            return sList.ToString();
            }

        /// <summary>
        /// Unlike the direct lookups in MarkLabel and the label-array Emit, this accepts labels not
        /// created through DefineLabel, such as the end label from BeginExceptionBlock. It makes up
        /// a GUID-based name and stores it, so later uses of the same label print the same name.
        /// </summary>
        private string GetLabelName(Label label)
            {
            string sName;
            if(!_oLabelNames.TryGetValue(label, out sName))
                {
                sName = "Label " + Guid.NewGuid().ToString();
                _oLabelNames[label] = sName;
                }
            return sName;
            }

        /// <summary>
        /// Formats each item with its ToString, so null items print as empty, and joins them with
        /// ", ". A null list prints as empty, which the EmitCall and EmitCalli lines show as empty
        /// parentheses.
        /// </summary>
        private static string ListToString(IList listItems)
            {
            StringBuilder sList;
            bool bFirst;

            if (listItems == null)
                return String.Empty;

            sList = new StringBuilder();
            bFirst = true;
            foreach (object oItem in listItems)
                {
                if (bFirst)
                    bFirst = false;
                else
                    sList.Append(", ");
                sList.AppendFormat("{0}", oItem);
                }

            return sList.ToString();
            }

        // Labeling helpers
        private string CreateLabelName(Label label, string prefix)
            {
            // A null prefix falls back to the default name. Dictionary.Add throws
            // ArgumentException if this label already has a name, so each label can be named only
            // once.
            if (prefix == null)
                prefix = "Label";
            string sName = CreateUniqueName<Label>(prefix, _oLabelNames);
            _oLabelNames.Add(label, sName);
            return sName;
            }

        /// <summary>
        /// Same scheme as for labels. The name is unique only among this generator's locals.
        /// </summary>
        private string CreateLocalName(LocalBuilder local, string prefix)
            {
            if (prefix == null)
                prefix = "Local";
            string sName = CreateUniqueName<LocalBuilder>(prefix, _oLocalNames);
            _oLocalNames.Add(local, sName);
            return sName;
            }

        /// <summary>
        /// Returns the prefix itself if no existing name equals it; otherwise it returns the first
        /// free prefix_N, counting from 2. Example: with "Local" and "Local_2" taken, the loop
        /// tries "Local_2", then returns "Local_3". ContainsValue scans every stored name, so each
        /// call gets slower as more names are defined.
        /// </summary>
        private string CreateUniqueName<T>(string prefix, Dictionary<T, string> names)
            {
            if (prefix != null && names.ContainsValue(prefix) == false)
                return prefix;

            int nSuffix = 2;
            string sName;
            do
                {
                sName = String.Format("{0}_{1}", prefix, nSuffix);
                ++nSuffix;
                }
            while (names.ContainsValue(sName) == true);

            return sName;
            }

        /// <summary>
        /// Positions start at 1 because DefineParameter uses position 0 for the return value, so
        /// names[0] labels the first declared parameter. Signatures of any other kind get no names.
        /// </summary>
        private void DefineParameterNames(object signature, string[] parameterNames)
            {
            if (parameterNames == null)
                return;

            if (signature is MethodBuilder)
                {
                MethodBuilder oMethodBuilder = (MethodBuilder)signature;
                for (int i = 0; i < parameterNames.Length; i++)
                    oMethodBuilder.DefineParameter(i + 1, ParameterAttributes.None, parameterNames[i]);
                }
            else if (signature is DynamicMethod)
                {
                DynamicMethod oDynamicMethod = (DynamicMethod)signature;
                for (int i = 0; i < parameterNames.Length; i++)
                    oDynamicMethod.DefineParameter(i + 1, ParameterAttributes.None, parameterNames[i]);
                }
            else if (signature is ConstructorBuilder)
                {
                ConstructorBuilder oConstructorBuilder = (ConstructorBuilder)signature;
                for (int i = 0; i < parameterNames.Length; i++)
                    oConstructorBuilder.DefineParameter(i + 1, ParameterAttributes.None, parameterNames[i]);
                }
            }
        #region System.Reflection.Emit.ILGenerator members

        #region EmitXxx methods

        /// <summary>
        /// Block markers are written at indent 0 so they frame the indented instructions inside
        /// them.
        /// </summary>
        public void BeginCatchBlock(Type exceptionType)
            {
            if (EnableCodeGeneration)
                WriteInfoLine(0, "BeginCatchBlock({0})", exceptionType);

            _oILGenerator.BeginCatchBlock(exceptionType);
            }

        public void BeginExceptFilterBlock()
            {
            if (EnableCodeGeneration)
                WriteInfoLine(0, "BeginExceptFilterBlock");

            _oILGenerator.BeginExceptFilterBlock();
            }

        /// <summary>
        /// The returned end label gets no name here; GetLabelName gives it one the first time a
        /// branch uses it.
        /// </summary>
        public Label BeginExceptionBlock()
            {
            if (EnableCodeGeneration)
                WriteInfoLine(0, "BeginExceptionBlock");

            Label oResultLabel = _oILGenerator.BeginExceptionBlock();

            return oResultLabel;
            }

        public void BeginFaultBlock()
            {
            if (EnableCodeGeneration)
                WriteInfoLine(0, "BeginFaultBlock");

            _oILGenerator.BeginFaultBlock();
            }

        public void BeginFinallyBlock()
            {
            if (EnableCodeGeneration)
                WriteInfoLine(0, "BeginFinallyBlock");

            _oILGenerator.BeginFinallyBlock();
            }

        public void BeginScope()
            {
            if (EnableCodeGeneration)
                WriteInfoLine(0, "BeginScope");

            _oILGenerator.BeginScope();
            }

        /// <summary>
        /// With listing on, an unnamed local gets the default prefix, which CreateUniqueName turns
        /// into Local, Local_2 and so on. With listing off, the null name is never read.
        /// </summary>
        public LocalBuilder DeclareLocal(Type localType)
            {
            string sName = null;
            if (EnableCodeGeneration)
                sName = "Local";
            return DeclareLocal(localType, sName);
            }

        public LocalBuilder DeclareLocal(Type localType, string symbolName)
            {
            // The local is declared first because its LocalBuilder is the key its name is stored
            // under.
            LocalBuilder oLocalBuilder = _oILGenerator.DeclareLocal(localType);

            if (EnableCodeGeneration)
                {
                string sName = CreateLocalName(oLocalBuilder, symbolName);
                // Attaches the name to the local as debug symbol information.
                oLocalBuilder.SetLocalSymInfo(sName);
                WriteInfoLine(4, "Local {0} {1}", localType, sName);
                }
            return oLocalBuilder;
            }

        public LocalBuilder DeclareLocal(Type localType, bool pinned)
            {
            string sName = null;
            if (EnableCodeGeneration)
                sName = "Local";
            return DeclareLocal(localType, pinned, sName);
            }

        /// <summary>
        /// Works like the unpinned overload but writes no declaration line. The name is still
        /// stored, so later Emit calls can print it.
        /// </summary>
        public LocalBuilder DeclareLocal(Type localType, bool pinned, string symbolName)
            {
            LocalBuilder oLocalBuilder = _oILGenerator.DeclareLocal(localType, pinned);

            if (EnableCodeGeneration)
                {
                string sName = CreateLocalName(oLocalBuilder, symbolName);
                oLocalBuilder.SetLocalSymInfo(sName);
                }

            return oLocalBuilder;
            }

        public Label DefineLabel()
            {
            string sName = null;
            if (EnableCodeGeneration)
                sName = "Label";
            return DefineLabel(sName);
            }
        /// <summary>
        /// The name is only stored, not written. The label shows up in the listing when MarkLabel
        /// places it and when branches refer to it.
        /// </summary>
        public Label DefineLabel(string symbolName)
            {
            Label oLabel = _oILGenerator.DefineLabel();
            if(EnableCodeGeneration)
                CreateLabelName(oLabel, symbolName);
            return oLabel;
            }

        /// <summary>
        /// Each Emit overload writes its line before forwarding, so a line appears even if the
        /// generator then rejects the instruction.
        /// </summary>
        public void Emit(OpCode opcode)
            {
            if (EnableCodeGeneration)
                WriteSourceLine(4, "{0}", opcode);

            _oILGenerator.Emit(opcode);
            }

        /// <summary>
        /// {0,-10} left-aligns the opcode name in ten characters so operands line up; ldarg.s with
        /// 1 prints as "ldarg.s    (byte) 1". The type tag shows which overload, and so which
        /// operand width, was used.
        /// </summary>
        public void Emit(OpCode opcode, byte arg)
            {
            if (EnableCodeGeneration)
                WriteSourceLine(4, "{0,-10} (byte) {1}", opcode, arg);
            _oILGenerator.Emit(opcode, arg);
            }

        /// <summary>
        /// With listing on, con must be non-null, because its declaring type is printed in &lt;&lt;
        /// &gt;&gt; after it.
        /// </summary>
        public void Emit(OpCode opcode, ConstructorInfo con)
            {
            if (EnableCodeGeneration)
                WriteSourceLine(4, "{0,-10} {1}  <<{2}>>", opcode, con, con.DeclaringType);

            _oILGenerator.Emit(opcode, con);
            }

        public void Emit(OpCode opcode, double arg)
            {
            if (EnableCodeGeneration)
                WriteSourceLine(4, "{0,-10} (double) {1}", opcode, arg);

            _oILGenerator.Emit(opcode, arg);
            }

        public void Emit(OpCode opcode, FieldInfo field)
            {
            if (EnableCodeGeneration)
                WriteSourceLine(4, "{0,-10} {1}", opcode, field);

            _oILGenerator.Emit(opcode, field);
            }

        public void Emit(OpCode opcode, float arg)
            {
            if (EnableCodeGeneration)
                WriteSourceLine(4, "{0,-10} (float) {1}", opcode, arg);

            _oILGenerator.Emit(opcode, arg);
            }

        public void Emit(OpCode opcode, int arg)
            {
            if (EnableCodeGeneration)
                WriteSourceLine(4, "{0,-10} (int) {1}", opcode, arg);

            _oILGenerator.Emit(opcode, arg);
            }

        /// <summary>
        /// Branch targets go through GetLabelName, so labels from BeginExceptionBlock also print
        /// with a name.
        /// </summary>
        public void Emit(OpCode opcode, Label label)
            {
            if (EnableCodeGeneration)
                {
                string sLabelName = GetLabelName(label);
                WriteSourceLine(4, "{0,-10} {1}", opcode, sLabelName);
                }

            _oILGenerator.Emit(opcode, label);
            }

        /// <summary>
        /// Switch targets are looked up directly, so each label must already have a name from
        /// DefineLabel or an earlier GetLabelName call. Otherwise KeyNotFoundException is thrown
        /// before any IL is emitted. With listing on, a null array throws during enumeration.
        /// </summary>
        public void Emit(OpCode opcode, Label[] labels)
            {
            StringBuilder oLabels;
            bool bFirst;

            if (EnableCodeGeneration)
                {
                oLabels = new StringBuilder();
                bFirst = true;
                foreach (Label oLabel in labels)
                    {
                    if (bFirst)
                        bFirst = false;
                    else
                        oLabels.Append(", ");
                    oLabels.Append(_oLabelNames[oLabel]);
                    }
                WriteSourceLine(4, "{0,-10} {1}", opcode, oLabels);
                }

            _oILGenerator.Emit(opcode, labels);
            }

        /// <summary>
        /// Direct lookup: the local must have been declared through this wrapper while listing was
        /// on, or KeyNotFoundException is thrown.
        /// </summary>
        public void Emit(OpCode opcode, LocalBuilder local)
            {
            if (EnableCodeGeneration)
                WriteSourceLine(4, "{0,-10} {1}", opcode, _oLocalNames[local]);

            _oILGenerator.Emit(opcode, local);
            }

        public void Emit(OpCode opcode, long arg)
            {
            if (EnableCodeGeneration)
                WriteSourceLine(4, "{0,-10} (long) {1}", opcode, arg);

            _oILGenerator.Emit(opcode, arg);
            }

        /// <summary>
        /// With listing on, meth must be non-null, because its declaring type is printed.
        /// </summary>
        public void Emit(OpCode opcode, MethodInfo meth)
            {
            if (EnableCodeGeneration)
                WriteSourceLine(4, "{0,-10} {1} <<{2}>>", opcode, meth, meth.DeclaringType);

            _oILGenerator.Emit(opcode, meth);
            }

        public void Emit(OpCode opcode, sbyte arg)
            {
            if (EnableCodeGeneration)
                WriteSourceLine(4, "{0,-10} (sbyte) {1}", opcode, arg);

            _oILGenerator.Emit(opcode, arg);
            }

        public void Emit(OpCode opcode, short arg)
            {
            if (EnableCodeGeneration)
                WriteSourceLine(4, "{0,-10} (short) {1}", opcode, arg);

            _oILGenerator.Emit(opcode, arg);
            }

        public void Emit(OpCode opcode, SignatureHelper signature)
            {
            if (EnableCodeGeneration)
                WriteSourceLine(4, "{0,-10} {1}", opcode, signature);

            _oILGenerator.Emit(opcode, signature);
            }

        public void Emit(OpCode opcode, String str)
            {
            if (EnableCodeGeneration)
                WriteSourceLine(4, "{0,-10} \"{1}\"", opcode, str);

            _oILGenerator.Emit(opcode, str);
            }

        public void Emit(OpCode opcode, Type cls)
            {
            if (EnableCodeGeneration)
                WriteSourceLine(4, "{0,-10} {1}", opcode, cls);

            _oILGenerator.Emit(opcode, cls);
            }

        /// <summary>
        /// A null optional-type array prints as empty parentheses instead of failing.
        /// </summary>
        public void EmitCall(OpCode opcode, MethodInfo methodInfo, Type[] optionalParameterTypes)
            {
            if (EnableCodeGeneration)
                {
                string optTypes = ListToString(optionalParameterTypes);
                WriteSourceLine(4, "{0,-10} methodInfo {1} optParamTypes ({2})", opcode, methodInfo, optTypes);
                }

            _oILGenerator.EmitCall(opcode, methodInfo, optionalParameterTypes);
            }

        public void EmitCalli(OpCode opcode, CallingConvention unmanagedCallConv, Type returnType, Type[] parameterTypes)
            {
            if (EnableCodeGeneration)
                WriteSourceLine(4, "{0,-10} unmanagedCallConv {1} returnType {2} paramTypes ({3})", opcode, unmanagedCallConv, returnType, ListToString(parameterTypes));

            _oILGenerator.EmitCalli(opcode, unmanagedCallConv, returnType, parameterTypes);
            }

        public void EmitCalli(OpCode opcode, CallingConventions callingConvention, Type returnType, Type[] parameterTypes, Type[] optionalParameterTypes)
            {
            if (EnableCodeGeneration)
                WriteSourceLine(4, "{0,-10} callingConv {1} returnType {2} paramTypes ({3}) optParamTypes ({4})",
                    opcode, callingConvention, returnType, ListToString(parameterTypes), ListToString(optionalParameterTypes));

            _oILGenerator.EmitCalli(opcode, callingConvention, returnType, parameterTypes, optionalParameterTypes);
            }

        /// <summary>
        /// Printed as a call because ILGenerator.EmitWriteLine emits code that writes the field,
        /// local or string to the console.
        /// </summary>
        public void EmitWriteLine(FieldInfo fld)
            {
            if (EnableCodeGeneration)
                WriteSourceLine(4, "System.Console.WriteLine(field = {0}", fld);

            _oILGenerator.EmitWriteLine(fld);
            }

        /// <summary>
        /// The local must have a stored name, or the lookup throws KeyNotFoundException.
        /// </summary>
        public void EmitWriteLine(LocalBuilder localBuilder)
            {
            if (EnableCodeGeneration)
                WriteSourceLine(4, "System.Console.WriteLine(local = {0}", _oLocalNames[localBuilder]);

            _oILGenerator.EmitWriteLine(localBuilder);
            }

        public void EmitWriteLine(String value)
            {
            if (EnableCodeGeneration)
                WriteSourceLine(4, "System.Console.WriteLine(string = {0}", value);

            _oILGenerator.EmitWriteLine(value);
            }

        public void EndExceptionBlock()
            {
            if (EnableCodeGeneration)
                WriteInfoLine(0, "EndExceptionBlock");

            _oILGenerator.EndExceptionBlock();
            }

        public void EndScope()
            {
            if (EnableCodeGeneration)
                WriteInfoLine(0, "EndScope");

            _oILGenerator.EndScope();
            }

        /// <summary>
        /// Written at indent 0 as "Label name:" so it stands out from the indented instructions.
        /// The label must already have a name.
        /// </summary>
        public void MarkLabel(Label loc)
            {
            if (EnableCodeGeneration)
                WriteInfoLine(0, "Label {0}:", _oLabelNames[loc]);

            _oILGenerator.MarkLabel(loc);
            }

        // ISymbolDocumentWriter
        public void MarkSequencePoint(System.Diagnostics.SymbolStore.ISymbolDocumentWriter document, int startLine, int startColumn, int endLine, int endColumn)
            {
            // Passed through without a listing line; sequence points only map IL offsets to source
            // positions for debuggers.
            _oILGenerator.MarkSequencePoint(document, startLine, startColumn, endLine, endColumn);
            }

        public void ThrowException(Type excType)
            {
            if (EnableCodeGeneration)
                WriteSourceLine(4, "throw {0}", excType);

            _oILGenerator.ThrowException(excType);
            }

        public void UsingNamespace(String usingNamespace)
            {
            if (EnableCodeGeneration)
                WriteInfoLine(0, "using {0}", usingNamespace);

            _oILGenerator.UsingNamespace(usingNamespace);
            }

        #endregion

        #endregion

        #region IILGenerator Members

        /// <summary>
        /// Adds a comment line to the listing only. No IL is emitted, so the call has no effect
        /// when listing is off.
        /// </summary>
        public void AddComment(string comment)
            {
            if (EnableCodeGeneration)
                WriteInfoLine(0, "// " + comment);
            }

        #endregion
        }
    }
