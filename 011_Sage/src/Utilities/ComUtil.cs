/*
 * Helpers for HRESULT codes, where the sign bit marks failure. S_FALSE (1) therefore counts as
 * success, and ComCheck raises the matching .NET exception for a failing code.
 */
using System.Runtime.InteropServices;

namespace Sage.Utilities
{
    public class ComUtil
    {
        public static readonly int ERROR_SUCCESS = 0;

        public static readonly int S_OK = 0;
        public static readonly int S_FALSE = 1;
        public static readonly int ERROR_INSUFFICIENT_BUFFER = unchecked((int)0x8007007A);

        public static bool SUCCEEDED(int errorCode)
        {
            return (errorCode >= 0);
        }

        public static bool FAILED(int errorCode)
        {
            return (errorCode < 0);
        }

        public static void ComCheck(int errorCode)
        {
            if (ComUtil.FAILED(errorCode))
                Marshal.ThrowExceptionForHR(errorCode);
        }
    }
}
