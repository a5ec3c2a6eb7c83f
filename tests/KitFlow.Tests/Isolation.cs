using System;
using System.IO;
using Microsoft.Win32;
using Xunit;

// The licence, usage and clock stores are shared by the whole process, so no two tests run at once.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace KitFlow.Tests
{
    /// <summary>test.runsettings gives the test run its own HOME; this empties KitFlow's stores in it.</summary>
    internal static class Isolation
    {
        public const string Home = "/tmp/kitflow-tests/home";

        public static void ClearKitFlowData()
        {
            Assert.Equal(Home, Environment.GetEnvironmentVariable("HOME"));
            foreach (var folder in new[] { Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolder.ApplicationData })
            {
                string dir = Path.Combine(Environment.GetFolderPath(folder), "KitFlow");
                if (Directory.Exists(dir)) Directory.Delete(dir, true);
            }
            Registry.CurrentUser.DeleteSubKeyTree(@"Software\KitFlow", false);
        }
    }
}
