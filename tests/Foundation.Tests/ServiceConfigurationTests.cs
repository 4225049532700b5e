/*
 * Round-trips every Setting value through the service configuration file inside a fresh temporary
 * folder, which is made the working folder for the duration of the test. It then checks that Reset
 * brings the defaults back, and the working folder is restored whatever happens.
 */
using System;
using System.IO;
using Sage.SData.Service.Config;
using Xunit;

// Tests here change the working folder, so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Foundation.Tests
{
    public class ServiceConfigurationTests
    {
        // On Mono the common files folder is "", so the configuration file is "Sage SData/..." under
        // the working folder.
        [Fact]
        public void EachSettingSurvivesSaveAndReload_AndResetRestoresTheDefaults()
        {
            var dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"))).FullName;
            // The configuration subfolder is created up front, where the configuration file is
            // read and written.
            Directory.CreateDirectory(Path.Combine(dir, "Sage SData"));
            var old = Environment.CurrentDirectory;
            Environment.CurrentDirectory = dir;
            try
            {
                var config = new ServiceConfiguration();
                config.Load();
                // A new folder has no file yet, so Load gives the default port 5493.
                Assert.Equal("5493", config.GetValue(Setting.Port));
                foreach (Setting setting in Enum.GetValues(typeof(Setting)))
                    config.SetValue(setting, "v" + setting);
                config.Save();

                var reloaded = new ServiceConfiguration();
                reloaded.Load();
                foreach (Setting setting in Enum.GetValues(typeof(Setting)))
                    Assert.Equal("v" + setting, reloaded.GetValue(setting));

                reloaded.Reset();
                reloaded.Load();
                Assert.Equal("5493", reloaded.GetValue(Setting.Port));
                // After Reset, Port is back to 5493 and IPAddress has no value at all.
                Assert.Null(reloaded.GetValue(Setting.IPAddress));
            }
            finally { Environment.CurrentDirectory = old; }
        }
    }
}
