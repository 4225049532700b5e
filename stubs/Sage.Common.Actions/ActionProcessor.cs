// Stand-in for the outside actions library's processor and builders (Sage.Common.Actions). The
// emitted method is Process(processor, source, target, context): arguments 1, 2 and 3 hold the
// source, the target and the context, as the actions' own IL expects.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Reflection.Emit;
using Sage.Utilities.DynamicCode;
using Sage.Utilities.Globalization;

namespace Sage.Common.Actions
{
    public interface IActionProcessor
    {
        void Process(object source, object target, object context);
    }

    public interface IObjectActionBuilder
    {
        IILGenerator IL { get; }
        LocalBuilder GetTempLocal(string name, Type type);
    }

    public interface ISourceObjectActionBuilder : IObjectActionBuilder
    {
        /// <summary>Pushes the value of a source property (a dotted path); returns its type.</summary>
        Type PushValue(string name);
    }

    public interface ITargetObjectActionBuilder : IObjectActionBuilder
    {
        /// <summary>Stores the value on the stack, of the given type, into a target property.</summary>
        void SetValue(Action action, Type type, string name);
    }

    public interface ITargetExpressionBuilder : IObjectActionBuilder
    {
        /// <summary>Replaces the value on the stack, of the given type, by its text.</summary>
        void FormatValue(Type type, string name);
        /// <summary>Pushes the value of an environment variable; returns its type.</summary>
        Type PushEnvironmentVariable(string name);
        ITranslationProvider TranslationProvider { get; set; }
    }

    public class ObjectActionBuilder : IObjectActionBuilder
    {
        private readonly OpCode _oLoadInstance;
        private readonly Dictionary<string, LocalBuilder> _oTempLocals = new Dictionary<string, LocalBuilder>();
        private IILGenerator _oIL;

        /// <param name="loadInstance">The opcode that pushes this side's object.</param>
        public ObjectActionBuilder(OpCode loadInstance)
        {
            _oLoadInstance = loadInstance;
        }

        public IILGenerator IL
        {
            get { return _oIL; }
        }

        internal void Initialise(IILGenerator il)
        {
            _oIL = il;
            _oTempLocals.Clear();
        }

        public virtual void PushInstance()
        {
            _oIL.Emit(_oLoadInstance);
        }

        /// <summary>A local of the method, one per name and type.</summary>
        public LocalBuilder GetTempLocal(string name, Type type)
        {
            string key = name + "|" + type.FullName;
            LocalBuilder local;
            if (!_oTempLocals.TryGetValue(key, out local))
                _oTempLocals[key] = local = _oIL.DeclareLocal(type);
            return local;
        }

        internal static PropertyInfo FindProperty(Type type, string name)
        {
            for (Type t = type; t != null; t = t.BaseType)
            {
                PropertyInfo property = t.GetProperty(name, BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly);
                if (property != null)
                    return property;
            }
            throw new ArgumentException(String.Format("{0} has no property {1}.", type.FullName, name), "name");
        }
    }

    public class SourceObjectActionBuilder : ObjectActionBuilder, ISourceObjectActionBuilder
    {
        public SourceObjectActionBuilder(Type type)
            : base(OpCodes.Ldarg_1)
        {
            Type = type;
        }

        public Type Type { get; private set; }

        public override void PushInstance()
        {
            base.PushInstance();
            IL.Emit(OpCodes.Castclass, Type);
        }

        public Type PushValue(string name)
        {
            PushInstance();
            Type type = Type;
            foreach (string part in name.Split('.'))
            {
                PropertyInfo property = FindProperty(type, part);
                IL.Emit(OpCodes.Callvirt, property.GetGetMethod());
                type = property.PropertyType;
            }
            return type;
        }
    }

    public class TargetObjectActionBuilder : ObjectActionBuilder, ITargetObjectActionBuilder
    {
        private static readonly MethodInfo _oGetTypeFromHandle = typeof(Type).GetMethod("GetTypeFromHandle");
        private static readonly MethodInfo _oConvertValue = typeof(TargetObjectActionBuilder).GetMethod("ConvertValue", BindingFlags.NonPublic | BindingFlags.Static);

        public TargetObjectActionBuilder(Type type)
            : base(OpCodes.Ldarg_2)
        {
            Type = type;
        }

        public Type Type { get; private set; }

        public override void PushInstance()
        {
            base.PushInstance();
            IL.Emit(OpCodes.Castclass, Type);
        }

        /// <summary>A property without setter takes nothing: the value is dropped.</summary>
        public void SetValue(Action action, Type type, string name)
        {
            PropertyInfo property = FindProperty(Type, name);
            MethodInfo setter = property.GetSetMethod();
            if (setter == null)
            {
                IL.Emit(OpCodes.Pop);
                return;
            }
            LocalBuilder value = GetTempLocal("#tsv", type);
            IL.Emit(OpCodes.Stloc, value);
            PushInstance();
            IL.Emit(OpCodes.Ldloc, value);
            Type to = property.PropertyType;
            if (to != type && type.IsValueType)
                IL.Emit(OpCodes.Box, type);
            if (to != type && (to.IsValueType || !to.IsAssignableFrom(type)))
            {
                IL.Emit(OpCodes.Ldtoken, to);
                IL.Emit(OpCodes.Call, _oGetTypeFromHandle);
                IL.Emit(OpCodes.Call, _oConvertValue);
                IL.Emit(OpCodes.Unbox_Any, to);
            }
            IL.Emit(OpCodes.Callvirt, setter);
        }

        /// <summary>Converts a value between the types of a source and a target property.</summary>
        internal static object ConvertValue(object value, Type type)
        {
            if (value == null)
                return type.IsValueType ? Activator.CreateInstance(type) : null;
            if (type.IsInstanceOfType(value))
                return value;
            Type underlying = Nullable.GetUnderlyingType(type) ?? type;
            if (underlying == typeof(Uri))
                return new Uri(value.ToString(), UriKind.RelativeOrAbsolute);
            if (underlying == typeof(string))
                return value.ToString();
            if (underlying.IsEnum)
                return value is string ? Enum.Parse(underlying, (string)value, true) : Enum.ToObject(underlying, value);
            return Convert.ChangeType(value, underlying, CultureInfo.InvariantCulture);
        }
    }

    public class ActionProcessor : IActionProcessor
    {
        private delegate void ProcessHandler(object source, object target, object context);

        private static readonly Type[] _oParameterTypes = { typeof(ActionProcessor), typeof(object), typeof(object), typeof(object) };
        private static readonly string[] _oParameterNames = { "processor", "source", "target", "context" };

        private ProcessHandler _oHandler;

        /// <summary>A processor that maps a source of the given type onto objects of the target's type.</summary>
        public static IActionProcessor GetProcessor(Action[] actions, Type sourceType, object target)
        {
            Type targetType = target.GetType();
            return GetProcessor(actions, sourceType, targetType, new TargetObjectActionBuilder(targetType));
        }

        /// <summary>A processor whose target side is emitted by the given builder.</summary>
        public static IActionProcessor GetProcessor(Action[] actions, Type sourceType, Type targetType, IObjectActionBuilder target)
        {
            DynamicMethod method = new DynamicMethod("Process", null, _oParameterTypes, typeof(ActionProcessor), true);
            IILGenerator il = ILGeneratorFactory.GetIILGenerator(method, _oParameterTypes, _oParameterNames);
            SourceObjectActionBuilder source = new SourceObjectActionBuilder(sourceType);
            source.Initialise(il);
            ((ObjectActionBuilder)target).Initialise(il);
            foreach (Action action in actions)
                action.Process(source, target);
            il.Emit(OpCodes.Ret);

            ActionProcessor processor = new ActionProcessor();
            processor._oHandler = (ProcessHandler)method.CreateDelegate(typeof(ProcessHandler), processor);
            return processor;
        }

        public void Process(object source, object target, object context)
        {
            _oHandler(source, target, context);
        }
    }
}
