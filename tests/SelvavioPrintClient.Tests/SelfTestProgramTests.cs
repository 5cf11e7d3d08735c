using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

namespace Selvavio.PrintClient {
    public class SelfTestProgramTests {
        [Fact]
        public void SelfTestRunsTheClientAgainstItsMockServiceAndPasses() {
            var info = new ProcessStartInfo(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "selvavio-selftest")) { UseShellExecute = false, RedirectStandardOutput = true };
            info.EnvironmentVariables["XDG_DATA_HOME"] = Path.Combine(DataFolder.Home, "self-test");
            using (var process = Process.Start(info)) {
                string output = process.StandardOutput.ReadToEnd();
                Assert.True(process.WaitForExit(120000));
                Assert.True(process.ExitCode == 0, output);
                Assert.Equal(7, output.Split('\n').Count(line => line.StartsWith("PASS: ")));
            }
        }
    }
}
