/*
 * Checks that the diagnostics Trace honours each category's enable setting, capturing its output
 * through a text listener added to System.Diagnostics.Trace. The settings object is loaded by
 * assembly-qualified name and changed in memory. The setting and the listener list are both
 * restored in a finally block, so other tests see neither change.
 */
using System;
using System.Configuration;
using System.IO;
using Sage.Integration.Diagnostics;
using Xunit;
using Trace = Sage.Integration.Diagnostics.Trace;

namespace Foundation.Tests
{
    public class DiagnosticsTests
    {
        // The host's config file switches a category off (applicationSettings); here the setting is
        // changed in memory, since Mono reads the runner's config rather than the test domain's.
        [Fact]
        public void TracesOnlyEnabledCategories_AndEveryCategoryHasItsSetting()
        {
            // Passing true makes GetType throw if the settings type cannot be found, instead of
            // failing later on a null.
            var settings = (ApplicationSettingsBase)Type.GetType("Sage.Integration.Diagnostics.Properties.Settings, Sage.Integration.Diagnostics", true).GetProperty("Default").GetValue(null);
            var output = new StringWriter();
            var listener = new System.Diagnostics.TextWriterTraceListener(output);
            System.Diagnostics.Trace.Listeners.Add(listener);
            settings["EnableVerbose"] = false;
            try
            {
                Trace.WriteLine(Category.Verbose, "hidden");
                Trace.WriteLine(Category.Server, "shown");
                foreach (Category category in Enum.GetValues(typeof(Category)))
                    Trace.Write(category, "");
            }
            finally
            {
                settings["EnableVerbose"] = true;
                System.Diagnostics.Trace.Listeners.Remove(listener);
            }
            Assert.Contains("Server: shown", output.ToString());
            Assert.DoesNotContain("hidden", output.ToString());
        }
    }
}
