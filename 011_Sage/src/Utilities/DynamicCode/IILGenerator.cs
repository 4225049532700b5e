/*
 * Declares, with ILGenerator's own signatures, the calls for emitting opcodes, locals, labels,
 * scopes, exception blocks and debug symbols, so emitting code can be handed any implementation
 * unchanged. The DeclareLocal and DefineLabel overloads that take a symbol name, and AddComment,
 * have no ILGenerator counterpart.
 */
using System;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.InteropServices;

namespace Sage.Utilities.DynamicCode
{
    /// <summary>
    /// The ILGenerator members an emitter calls, so a listing can be written beside the IL
    /// (see DebuggableILGenerator).
    /// </summary>
    public interface IILGenerator
    {
        void BeginCatchBlock(Type exceptionType);
        void BeginExceptFilterBlock();
        /// <summary>
        /// Opens a try block; the catch, filter, fault and finally calls and EndExceptionBlock must
        /// follow in the order ILGenerator requires.
        /// </summary>
        Label BeginExceptionBlock();
        void BeginFaultBlock();
        void BeginFinallyBlock();
        void BeginScope();
        LocalBuilder DeclareLocal(Type localType);
        LocalBuilder DeclareLocal(Type localType, string symbolName);
        LocalBuilder DeclareLocal(Type localType, bool pinned);
        LocalBuilder DeclareLocal(Type localType, bool pinned, string symbolName);
        Label DefineLabel();
        Label DefineLabel(string symbolName);
        void Emit(OpCode opcode);
        void Emit(OpCode opcode, byte arg);
        void Emit(OpCode opcode, ConstructorInfo con);
        void Emit(OpCode opcode, double arg);
        void Emit(OpCode opcode, FieldInfo field);
        void Emit(OpCode opcode, float arg);
        void Emit(OpCode opcode, int arg);
        void Emit(OpCode opcode, Label label);
        /// <summary>
        /// For the switch opcode: one target label per case, in case order.
        /// </summary>
        void Emit(OpCode opcode, Label[] labels);
        void Emit(OpCode opcode, LocalBuilder local);
        void Emit(OpCode opcode, long arg);
        void Emit(OpCode opcode, MethodInfo meth);
        /// <summary>
        /// The overload is chosen by the argument's static type and fixes the operand width:
        /// Ldc_I4_S needs this sbyte overload for its one-byte operand, since passing an int writes
        /// four bytes.
        /// </summary>
        void Emit(OpCode opcode, sbyte arg);
        void Emit(OpCode opcode, short arg);
        void Emit(OpCode opcode, SignatureHelper signature);
        void Emit(OpCode opcode, String str);
        void Emit(OpCode opcode, Type cls);
        void EmitCall(OpCode opcode, MethodInfo methodInfo, Type[] optionalParameterTypes);
        void EmitCalli(OpCode opcode, CallingConvention unmanagedCallConv, Type returnType, Type[] parameterTypes);
        void EmitCalli(OpCode opcode, CallingConventions callingConvention, Type returnType, Type[] parameterTypes, Type[] optionalParameterTypes);
        void EmitWriteLine(FieldInfo fld);
        void EmitWriteLine(LocalBuilder localBuilder);
        void EmitWriteLine(String value);
        void EndExceptionBlock();
        void EndScope();
        void MarkLabel(Label loc);
        void MarkSequencePoint(System.Diagnostics.SymbolStore.ISymbolDocumentWriter document, int startLine, int startColumn, int endLine, int endColumn);
        void ThrowException(Type excType);
        void UsingNamespace(String usingNamespace);
        void AddComment(string comment);
    }
}
