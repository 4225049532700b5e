// Stands in for the expression engine library's registry of function libraries: the registered
// library files are kept, one full path a line, in ExpressionLibraries.txt beside this assembly.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;

namespace Sage.Expressions
{
    public class ExpressionLibraryRegistry
    {
        private readonly string _file = Path.Combine ( Path.GetDirectoryName ( typeof(ExpressionLibraryRegistry).Assembly.Location ), "ExpressionLibraries.txt" );

        public static ExpressionLibraryRegistry Current { get; } = new ExpressionLibraryRegistry();

        private List<string> Files => File.Exists ( _file ) ? File.ReadAllLines ( _file ).Where ( l => l.Length > 0 ).ToList() : new List<string>();

        //  One entry per function library type of each registered file; Type is null where the file
        //  can no longer be loaded or holds no function library.
        public ICollection<RegisteredExpressionLibrary> Registered
        {
            get
            {
                List<RegisteredExpressionLibrary> libraries = new List<RegisteredExpressionLibrary>();
                foreach ( string filename in Files )
                {
                    Type[] types;
                    try
                    {
                        types = Load ( filename ).GetExportedTypes().Where ( t => t.IsDefined ( typeof(FunctionLibraryAttribute), false ) ).ToArray();
                    }
                    catch ( Exception )
                    {
                        types = new Type[0];
                    }
                    if ( types.Length == 0 )
                        libraries.Add ( new RegisteredExpressionLibrary ( null, filename ) );
                    foreach ( Type type in types )
                        libraries.Add ( new RegisteredExpressionLibrary ( type, filename ) );
                }
                return libraries;
            }
        }

        public void Register ( string filename )
        {
            List<string> files = Files;
            filename = Path.GetFullPath ( filename );
            if ( !files.Contains ( filename, StringComparer.OrdinalIgnoreCase ) )
                File.WriteAllLines ( _file, files.Concat ( new[] { filename } ) );
        }

        public void Unregister ( string filename )
        {
            File.WriteAllLines ( _file, Files.Where ( f => !string.Equals ( f, filename, StringComparison.OrdinalIgnoreCase ) ) );
        }

        //  A file already loaded is used as is; another copy of a library is loaded on its own.
        private static Assembly Load ( string filename )
        {
            return AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault ( a => !a.IsDynamic && string.Equals ( a.Location, filename, StringComparison.OrdinalIgnoreCase ) )
                ?? Assembly.LoadFile ( filename );
        }
    }

    public class RegisteredExpressionLibrary
    {
        public RegisteredExpressionLibrary ( Type type, string filename )
        {
            Type = type;
            Filename = filename;
        }

        public Type Type { get; }

        public string Filename { get; }
    }
}
