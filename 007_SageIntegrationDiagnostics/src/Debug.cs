/*
 * Wraps System.Diagnostics.Debug so each debug message, assertion or failure is emitted only when
 * its category's Enable setting is on. Every public method except TraceError carries the DEBUG
 * condition, so calls compiled without that symbol vanish from the caller entirely. Each method
 * asks TraceCategory.CanTrace first, then forwards to the framework, passing the category name as
 * the output category where one is taken. TraceError alone always runs and sends an Error entry to
 * the event log through the Trace class.
 */
using System.Diagnostics;

namespace Sage.Integration.Diagnostics
{
  public static class Debug
  {
    #region Constants

    internal const string ConditionalDebug = "DEBUG";

    #endregion

    #region Constructors

    /// <summary>
    /// Runs once before first use, so listeners flush after every write and output survives a
    /// crash.
    /// </summary>
    static Debug()
    {
      System.Diagnostics.Debug.AutoFlush = true;
    }

    #endregion

    #region Methods

    [Conditional(Debug.ConditionalDebug)]
    public static void Assert(Category category, bool condition)
    {
      // Shorter overloads fill a missing message or detail with empty strings and end in the
      // four-argument form.
      Assert(category, condition, string.Empty);
    }

    [Conditional(Debug.ConditionalDebug)]
    public static void Assert(Category category, bool condition, string message)
    {
      Assert(category, condition, message, string.Empty);
    }

    [Conditional(Debug.ConditionalDebug)]
    public static void Assert(Category category, bool condition, string message, string detailMessage)
    {
      if (TraceCategory.CanTrace(category))
        System.Diagnostics.Debug.Assert(condition, message, detailMessage);
    }

    [Conditional(Debug.ConditionalDebug)]
    public static void Fail(Category category, string message)
    {
      Fail(category, message, string.Empty);
    }

    [Conditional(Debug.ConditionalDebug)]
    public static void Fail(Category category, string message, string detailMessage)
    {
      if (TraceCategory.CanTrace(category))
        System.Diagnostics.Debug.Fail(message, detailMessage);
    }

    [Conditional(Debug.ConditionalDebug)]
    public static void Write(Category category, string message)
    {
      if (TraceCategory.CanTrace(category))
        System.Diagnostics.Debug.Write(message, category.ToString());
    }

    [Conditional(Debug.ConditionalDebug)]
    public static void Print(Category category, string message)
    {
      // Unlike WriteLine, no category is passed, so the line appears as the bare message.
      if (TraceCategory.CanTrace(category))
        System.Diagnostics.Debug.WriteLine(message);
    }

    [Conditional(Debug.ConditionalDebug)]
    public static void WriteIf(Category category, bool condition, string message)
    {
      if (TraceCategory.CanTrace(category))
        System.Diagnostics.Debug.WriteIf(condition, message, category.ToString());
    }

    [Conditional(Debug.ConditionalDebug)]
    public static void WriteLine(Category category, string message)
    {
      if (TraceCategory.CanTrace(category))
        System.Diagnostics.Debug.WriteLine(message, category.ToString());
    }

    [Conditional(Debug.ConditionalDebug)]
    public static void WriteLineIf(Category category, bool condition, string message)
    {
      if (TraceCategory.CanTrace(category))
        System.Diagnostics.Debug.WriteLineIf(condition, message, category.ToString());
    }

    [Conditional(Debug.ConditionalDebug)]
    public static void TraceInformation(Category category, string message)
    {
      if (TraceCategory.CanTrace(category))
        System.Diagnostics.Trace.TraceInformation(message);
    }

    /// <summary>
    /// Writes nothing to the event log, unlike Trace.TraceWarning; these warnings reach only trace
    /// listeners.
    /// </summary>
    [Conditional(Debug.ConditionalDebug)]
    public static void TraceWarning(Category category, string message)
    {
      if (TraceCategory.CanTrace(category))
        System.Diagnostics.Trace.TraceWarning(message);
    }

    public static void TraceError(Category category, string message)
    {
      // Runs before the category check, so errors reach the event log even when the category is
      // switched off.
      Trace.WriteToEventLog(category, message, EventLogEntryType.Error);

      if (TraceCategory.CanTrace(category))
        System.Diagnostics.Trace.TraceError(message);
    }

    #endregion

  }
}
