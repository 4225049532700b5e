/*
 * Builds a display message from an exception. It peels off TargetInvocationException wrappers
 * added by reflection calls, then appends the real message, the inner message and the stack trace,
 * each followed by a blank line. Without a caption, the default unhandled-error resource text
 * leads the message.
 */
using System;
using System.Reflection;



using Sage.Utilities.Properties;

namespace Sage.Utilities
{
    static public class ExceptionHelper
    {
        /// <summary>
        /// A utility helper function to extract the innermost exception with a meaningful message
        /// </summary>
        /// <param name="e"></param>
        /// <returns>A formtted target exception message box string host</returns>
        static public string FormatMessage(Exception e)
        {
            return ExceptionHelper.FormatMessage(Resources.ErrorUnhandledException, e);
        }

        /// <summary>
        /// A utility helper function to extract the innermost exception with a meaningful message
        /// </summary>
        /// <param name="e"></param>
        /// <returns>A formatted target exception message box string host</returns>
        static public string FormatMessage(string message, Exception e)
        {
            // If a TargetInvocationException wraps an InvalidOperationException that wraps an
            // IOException, the message shown is the InvalidOperationException's, and the
            // IOException's appears as the inner message.
            e = ExceptionHelper.GetRealException(e);
            // A null exception returns the caption unchanged.
            if (e != null)
            {
                // Blank lines separate the caption from the details only when there is a caption.
                if (String.IsNullOrEmpty(message) == false)
                    message += Environment.NewLine + Environment.NewLine;

                message += String.Format(Resources.ErrorMessage, e.Message);
                message += Environment.NewLine + Environment.NewLine;

                if (e.InnerException != null)
                {
                    message += String.Format(Resources.ErrorInnerMessage, ExceptionHelper.GetRealException(e.InnerException).Message);
                    message += Environment.NewLine + Environment.NewLine;
                }

                message += String.Format(Resources.ErrorStackTrace, e.StackTrace);
                message += Environment.NewLine + Environment.NewLine;
            }

            return message;
        }

        static private Exception GetRealException(Exception e)
        {
            // The loop stops at a TargetInvocationException that has no inner exception, so a
            // wrapper is never replaced by null.
            while (e is TargetInvocationException && e.InnerException != null)
            {
                e = e.InnerException;
            }

            return e;
        }
    }
}
