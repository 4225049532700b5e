/*
 * Holds the file extension used for emitted library files.
 */
using System.Reflection.Emit;
using System.Web;

namespace Sage.Utilities.DynamicCode
    {
    public static class CommonHelper
        {
        public static readonly string DllExtension = ".dll";
        }
    }
