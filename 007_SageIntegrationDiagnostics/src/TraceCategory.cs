/*
 * Decides whether a category may emit output by reading its matching boolean Enable setting.
 */
using System.ComponentModel;
using Sage.Integration.Diagnostics.Properties;

namespace Sage.Integration.Diagnostics
{
  internal static class TraceCategory
  {
    public static bool CanTrace(Category category)
    {
      return (bool)Settings.Default["Enable" + category.ToString()];
    }
  }
}
