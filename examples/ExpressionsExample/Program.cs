// Does the expression engine's part for 006: registers the library, finds it among the registered
// ones and calls its functions by name with an environment made of the fields given.
// Arguments: NAME=VALUE sets a field; Library.Function(a,b,..) calls a function ($ as the library
// or as an argument stands for the previous result, e.g. $.Round(1.23) on a rounder).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using Sage.Expressions;
using Sage.Expressions.Line50;

namespace ExpressionsExample
{
    /// <summary>
    /// Serves as both the environment and its field set, so Fields returns the object itself; field
    /// values are kept only as the strings given on the command line.
    /// </summary>
    class Environment : IExpressionEnvironment, IExpressionFields
    {
        public Dictionary<string, string> Values = new Dictionary<string, string>();
        public IExpressionFields Fields => this;
        /// <summary>
        /// Each lookup wraps the stored string in a new Field, so setting that Field's Value does
        /// not change Values; a name that was never set throws KeyNotFoundException.
        /// </summary>
        public IExpressionField this[string name] => new Field { Value = Values[name] };
        class Field : IExpressionField { public object Value { get; set; } }
    }

    static class Program
    {
        static int Main(string[] args)
        {
            new Registration().Register();
            // Libraries are keyed by simple type name and limited to types from this example's own
            // assembly; a later type with the same name replaces an earlier one.
            Dictionary<string, Type> libraries = new Dictionary<string, Type>();
            foreach (RegisteredExpressionLibrary library in ExpressionLibraryRegistry.Current.Registered)
            {
                Console.WriteLine("registered: {0} {1}", library.Filename, library.Type?.FullName ?? "(not loadable)");
                if (library.Type != null && library.Type.Assembly == typeof(Registration).Assembly)
                    libraries[library.Type.Name] = library.Type;
            }

            Environment env = new Environment();
            object previous = null;
            int rc = 0;
            foreach (string arg in args)
            {
                int eq = arg.IndexOf('=');
                int open = arg.IndexOf('(');
                // An argument counts as an assignment only when '=' comes after its first
                // character and before any '('; for example, X=5 sets X, but Lib.F(a=b) is a call.
                if (eq > 0 && (open < 0 || eq < open))
                {
                    env.Values[arg.Substring(0, eq)] = arg.Substring(eq + 1);
                    continue;
                }
                try
                {
                    // The '.' searched for is the last one before '(', so dots inside the
                    // arguments are not taken. For Maths.Round(1.23), open is 11 and dot is 5,
                    // which gives target Maths, name Round and inner 1.23. An argument with no '('
                    // fails here and is reported by the catch.
                    int dot = arg.LastIndexOf('.', open);
                    string target = arg.Substring(0, dot), name = arg.Substring(dot + 1, open - dot - 1);
                    string inner = arg.Substring(open + 1, arg.LastIndexOf(')') - open - 1);
                    // Empty parentheses give no values, because splitting an empty string would
                    // give one empty value.
                    string[] values = inner.Length == 0 ? new string[0] : inner.Split(',');
                    Type type = target == "$" ? previous.GetType() : libraries[target];
                    // An overload is chosen by name and by its count of parameters, not counting
                    // any IExpressionEnvironment parameter; First throws when none matches.
                    MethodInfo method = type.GetMethods().First(m => m.Name == name && Parameters(m).Length == values.Length);
                    List<object> call = new List<object>();
                    // The environment is added ahead of the converted values, so it lands in the
                    // right place only for functions whose environment parameter comes first.
                    if (method.GetParameters().Length > values.Length)
                        call.Add(env);
                    ParameterInfo[] parameters = Parameters(method);
                    for (int i = 0; i < values.Length; i++)
                        call.Add(values[i].Trim() == "$" ? previous : Convert.ChangeType(values[i].Trim(), parameters[i].ParameterType, CultureInfo.InvariantCulture));
                    object instance = method.IsStatic ? null : target == "$" ? previous : Activator.CreateInstance(type);
                    // previous changes only after a successful call, so a failed call leaves the
                    // last good result for the next $.
                    previous = method.Invoke(instance, call.ToArray());
                    Console.WriteLine("{0} = {1}", arg, Convert.ToString(previous, CultureInfo.InvariantCulture));
                }
                catch (Exception e)
                {
                    // Invoke wraps an exception thrown inside the function, so its inner message
                    // is shown; a failure sets the exit code to 1, but the remaining arguments
                    // still run.
                    Console.WriteLine("{0}: {1}", arg, (e.InnerException ?? e).Message);
                    rc = 1;
                }
            }
            return rc;
        }

        //  The function's own arguments: an environment parameter is the engine's to fill.
        static ParameterInfo[] Parameters(MethodInfo method) =>
            method.GetParameters().Where(p => p.ParameterType != typeof(IExpressionEnvironment)).ToArray();
    }
}
