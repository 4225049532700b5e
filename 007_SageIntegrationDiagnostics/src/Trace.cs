/*
 * Mirrors the Debug wrapper over System.Diagnostics.Trace, with every public method except
 * TraceError compiled away unless the caller defines TRACE. Each call checks the category's Enable
 * setting through TraceCategory.CanTrace before forwarding. Warnings and errors also go to the
 * Windows event log through WriteToEventLog, which Debug.TraceError shares and which swallows its
 * own failures so logging never throws into the caller.
 */
using System;
using System.Diagnostics;
using Sage.Integration.Diagnostics.Properties;

namespace Sage.Integration.Diagnostics
{
  public static class Trace
  {

		#region Constants

	  internal const string ConditionalTrace = "TRACE";

		#endregion

		#region Constructors

		static Trace()
    {
      System.Diagnostics.Trace.AutoFlush = true;
    }

		#endregion

		#region Methods

		[Conditional(Trace.ConditionalTrace)]
    public static void Assert(Category category, bool condition)
    {
      Assert(category, condition, string.Empty);
    }

    [Conditional(Trace.ConditionalTrace)]
    public static void Assert(Category category, bool condition, string message)
    {
      Assert(category, condition, message, string.Empty);
    }

    [Conditional(Trace.ConditionalTrace)] 
    public static void Assert(Category category, bool condition, string message, string detailMessage)
    {
      if (TraceCategory.CanTrace(category))
        System.Diagnostics.Trace.Assert(condition, message, detailMessage);
    }

    [Conditional(Trace.ConditionalTrace)]
    public static void Fail(Category category, string message)
    {
      Fail(category, message, string.Empty);
    }

    [Conditional(Trace.ConditionalTrace)]
    public static void Fail(Category category, string message, string detailMessage)
    {
      if (TraceCategory.CanTrace(category))
        System.Diagnostics.Trace.Fail(message, detailMessage);
    }

    [Conditional(Trace.ConditionalTrace)]
    public static void Write(Category category, string message)
    {
      // The category name becomes the output category, so Category.Messaging with "started"
      // appears as "Messaging: started".
      if (TraceCategory.CanTrace(category))
        System.Diagnostics.Trace.Write(message, category.ToString());
    }

    [Conditional(Trace.ConditionalTrace)]
    public static void Print(Category category, string message)
    {
      if (TraceCategory.CanTrace(category))
        System.Diagnostics.Trace.WriteLine(message);
    }

    [Conditional(Trace.ConditionalTrace)]
    public static void WriteIf(Category category, bool condition, string message)
    {
      if (TraceCategory.CanTrace(category))
        System.Diagnostics.Trace.WriteIf(condition, message, category.ToString());
    }

    [Conditional(Trace.ConditionalTrace)]
    public static void WriteLine(Category category, string message)
    {
      if (TraceCategory.CanTrace(category))
        System.Diagnostics.Trace.WriteLine(message, category.ToString());
    }

    [Conditional(Trace.ConditionalTrace)]
    public static void WriteLineIf(Category category, bool condition, string message)
    {
      if (TraceCategory.CanTrace(category))
        System.Diagnostics.Trace.WriteLineIf(condition, message, category.ToString());
    }

    [Conditional(Trace.ConditionalTrace)]
    public static void TraceInformation(Category category, string message)
    {
      if (TraceCategory.CanTrace(category))
        System.Diagnostics.Trace.TraceInformation(message);
    }
    
    [Conditional(Trace.ConditionalTrace)]
    public static void TraceWarning(Category category, string message)
    {
      // The event log entry is written before, and independently of, the category check; being
      // conditional, the whole call is skipped when TRACE is undefined at the call site.
      WriteToEventLog(category, message, EventLogEntryType.Warning);

      if (TraceCategory.CanTrace(category))
        System.Diagnostics.Trace.TraceWarning(message);
    }

    public static void TraceError(Category category, string message)
    {
      // Not conditional, so every error reaches the event log in any build, whatever the category
      // setting.
      WriteToEventLog(category, message, EventLogEntryType.Error);

      if (TraceCategory.CanTrace(category))
        System.Diagnostics.Trace.TraceError(message);
    }

    internal static void WriteToEventLog(Category category, string message, EventLogEntryType type)
    {
      try
      {
        // Entries are written only when this existence check succeeds; otherwise nothing goes to
        // the event log.
        var sourceExists = EventLog.SourceExists(@"Sage.SData.Service");

        if (sourceExists)
        {
          // A fresh EventLog per call, disposed at once, so no handle is held between messages.
          using (EventLog log = new EventLog())
          {
            log.Source = @"Sage.SData.Service";
            // Any exception from the existence check or this write lands in the catch below.
            log.WriteEntry(message, type);
          }
        }
      }
      catch (Exception e)
      {
        // Failures are reported only as a trace error under the Server category and never
        // rethrown, so a broken event log cannot stop the caller.
        if (TraceCategory.CanTrace(Category.Server))
          System.Diagnostics.Trace.TraceError(string.Format("Exception caught whilst trying to write to even log - {0}", e.Message));
      }
    }

    #endregion

  }
}
