// Stands in for the expression engine library's attributes that mark function libraries and
// describe their functions to the engine.
using System;

namespace Sage.Expressions
{
    [Flags]
    public enum FunctionLibraryOptions
    {
        None = 0,
        IsSystemLibrary = 1
    }

    [AttributeUsage ( AttributeTargets.Class )]
    public class FunctionLibraryAttribute : Attribute
    {
        public FunctionLibraryAttribute ( FunctionLibraryOptions options ) { Options = options; }

        public FunctionLibraryOptions Options { get; }
    }

    //  A record field the engine must supply in the environment of the function.
    [AttributeUsage ( AttributeTargets.Method, AllowMultiple = true )]
    public class RequiredFieldAttribute : Attribute
    {
        public RequiredFieldAttribute ( string name ) { Name = name; }

        public string Name { get; }
    }

    //  Decimal places of the function's numeric result.
    [AttributeUsage ( AttributeTargets.Method )]
    public class NumericalSchemaDetailsAttribute : Attribute
    {
        public NumericalSchemaDetailsAttribute ( int scale ) { Scale = scale; }

        public int Scale { get; }
    }
}
