using System;
using System.IO;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Selvavio.PrintClient {
    /// <summary>Points the client's per-user folder (AppPaths.Root) at a new empty folder for this test run.</summary>
    static class DataFolder {
        public static readonly string Home = Path.Combine(Path.GetTempPath(), "selvavio-tests-" + Guid.NewGuid().ToString("N"));
        static DataFolder() { Directory.CreateDirectory(Home); Environment.SetEnvironmentVariable("XDG_DATA_HOME", Home); }
        public static void Use() { }
    }
}
