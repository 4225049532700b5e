using System;
using System.IO;
using System.Reflection;
using Xunit;

namespace Foundation.Tests
{
    public class RemoveSBDDesktopConfigTests
    {
        // On Mono/Linux the common files folder is "", so the program works on a path relative to
        // the working folder.
        static readonly string Relative = Path.Combine("Sage SBD", "SBDDesktop", "v12", "SBDDesktop.exe.config");

        static void RunIn(string folder)
        {
            var main = Type.GetType("RemoveSBDDesktopConfig.Program, RemoveSBDDesktopConfig", true).GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static);
            var old = Environment.CurrentDirectory;
            Environment.CurrentDirectory = folder;
            try { main.Invoke(null, new object[] { new string[0] }); }
            finally { Environment.CurrentDirectory = old; }
        }

        [Fact]
        public void LeavesAConfigWhoseHashDoesNotMatch_AndToleratesAMissingOne()
        {
            var dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"))).FullName;
            RunIn(dir); // no file: nothing to do, no exception
            var file = Path.Combine(dir, Relative);
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            File.WriteAllText(file, "<configuration />");
            RunIn(dir);
            Assert.True(File.Exists(file));
        }
    }
}
