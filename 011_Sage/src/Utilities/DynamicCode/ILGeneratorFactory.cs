/*
 * Wraps the IL generator of a method builder, dynamic method or constructor builder in a
 * DebuggableILGenerator exposed as IILGenerator. Each overload passes the raw generator together
 * with the builder itself. Optional parameter types, parameter names and a module builder are
 * passed through, and null takes the place of any argument an overload lacks.
 */
using System;
using System.Reflection.Emit;

namespace Sage.Utilities.DynamicCode
{
    public static class ILGeneratorFactory
    {
        /// <summary>
        /// Both parameter types and names are null here, so DebuggableILGenerator gets only the
        /// generator and the method builder.
        /// </summary>
        public static IILGenerator GetIILGenerator(MethodBuilder methodBuilder)
        {
            return new DebuggableILGenerator(methodBuilder.GetILGenerator(), methodBuilder, null, null);
        }

        public static IILGenerator GetIILGenerator(MethodBuilder methodBuilder, Type[] parameterTypes)
        {
            return new DebuggableILGenerator(methodBuilder.GetILGenerator(), methodBuilder, parameterTypes, null);
        }

        public static IILGenerator GetIILGenerator(MethodBuilder methodBuilder, Type[] parameterTypes, string[] parameterNames)
        {
            return new DebuggableILGenerator(methodBuilder.GetILGenerator(), methodBuilder, parameterTypes, parameterNames);
        }

        /// <summary>
        /// Only the MethodBuilder overloads pass a module builder, using the five-argument
        /// DebuggableILGenerator constructor. All other overloads use the four-argument form.
        /// </summary>
        public static IILGenerator GetIILGenerator(MethodBuilder methodBuilder, Type[] parameterTypes, ModuleBuilder moduleBuilder)
        {
            return new DebuggableILGenerator(methodBuilder.GetILGenerator(), methodBuilder, parameterTypes, null, moduleBuilder);
        }

        public static IILGenerator GetIILGenerator(MethodBuilder methodBuilder, Type[] parameterTypes, string[] parameterNames, ModuleBuilder moduleBuilder)
        {
            return new DebuggableILGenerator(methodBuilder.GetILGenerator(), methodBuilder, parameterTypes, parameterNames, moduleBuilder);
        }

        /// <summary>
        /// The DynamicMethod overloads mirror the first three MethodBuilder overloads but never
        /// pass a module builder.
        /// </summary>
        public static IILGenerator GetIILGenerator(DynamicMethod dynamicMethod)
        {
            return new DebuggableILGenerator(dynamicMethod.GetILGenerator(), dynamicMethod, null, null);
        }

        public static IILGenerator GetIILGenerator(DynamicMethod dynamicMethod, Type[] parameterTypes)
        {
            return new DebuggableILGenerator(dynamicMethod.GetILGenerator(), dynamicMethod, parameterTypes, null);
        }

        public static IILGenerator GetIILGenerator(DynamicMethod dynamicMethod, Type[] parameterTypes, string[] parameterNames)
        {
            return new DebuggableILGenerator(dynamicMethod.GetILGenerator(), dynamicMethod, parameterTypes, parameterNames);
        }

        /// <summary>
        /// The constructor overloads follow the same pattern with the constructor builder's
        /// generator.
        /// </summary>
        public static IILGenerator GetIILGenerator(ConstructorBuilder constructorBuilder)
        {
            return new DebuggableILGenerator(constructorBuilder.GetILGenerator(), constructorBuilder, null, null);
        }

        public static IILGenerator GetIILGenerator(ConstructorBuilder constructorBuilder, Type[] parameterTypes)
        {
            return new DebuggableILGenerator(constructorBuilder.GetILGenerator(), constructorBuilder, parameterTypes, null);
        }

        public static IILGenerator GetIILGenerator(ConstructorBuilder constructorBuilder, Type[] parameterTypes, string[] parameterNames)
        {
            return new DebuggableILGenerator(constructorBuilder.GetILGenerator(), constructorBuilder, parameterTypes, parameterNames);
        }
    }
}
