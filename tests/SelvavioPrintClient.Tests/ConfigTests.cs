using System;
using System.IO;
using System.Linq;
using Xunit;

namespace Selvavio.PrintClient {
    public class ConfigTests {
        public ConfigTests() { DataFolder.Use(); }

        internal static ClientConfig Valid() {
            DataFolder.Use();
            var config = new ClientConfig { Server = "http://127.0.0.1:8080/", Token = "secret-token", SumatraPath = typeof(ConfigTests).Assembly.Location, EnableCraftRouting = true };
            var printer = new PrinterProfile { Name = "P1", UtilityTray = "Tray 1" };
            printer.Trays.Add(new PaperTray { Slot = "1", Tray = "Tray 1", Paper = "A4-PLAIN-70" });
            config.Printers.Add(printer);
            config.CraftRoutes.Add(new CraftRoute { PaperCode = "*", PrintMode = "*", Duplex = "*", Binding = "*", PrinterName = "P1", TrayName = "Tray 1" });
            return config;
        }

        [Fact]
        public void SaveThenLoadKeepsTheTokenOnlyProtected() {
            ConfigStore.Save(Valid());
            Assert.DoesNotContain("secret-token", File.ReadAllText(AppPaths.Config));
            var loaded = ConfigStore.Load();
            Assert.Equal("secret-token", loaded.Token);
            Assert.Equal("Tray 1", loaded.Printers.Single().Trays.Single().Tray);
        }

        [Fact]
        public void InvalidConfigLeavesTheSavedFileAsItWas() {
            ConfigStore.Save(Valid());
            var before = File.ReadAllBytes(AppPaths.Config);
            var broken = Valid(); broken.Token = " ";
            Assert.Throws<InvalidOperationException>(() => ConfigStore.Save(broken));
            Assert.Equal(before, File.ReadAllBytes(AppPaths.Config));
        }

        [Theory]
        [InlineData("")]
        [InlineData("bm90IHByb3RlY3RlZA==")]
        public void MissingOrUndecryptableTokenIsInvalidData(string protectedToken) {
            Directory.CreateDirectory(AppPaths.Root);
            File.WriteAllText(AppPaths.Config, Json.Encode(new ClientConfig { Server = "https://a.example/", ProtectedToken = protectedToken }));
            Assert.Throws<InvalidDataException>(() => ConfigStore.Load());
        }

        [Theory]
        [InlineData("server-http")]
        [InlineData("server-path")]
        [InlineData("token")]
        [InlineData("sumatra")]
        [InlineData("no-printer")]
        [InlineData("tray-comma")]
        [InlineData("utility-tray")]
        [InlineData("no-rules")]
        [InlineData("rule-printer")]
        [InlineData("rule-tray")]
        public void ValidateRefuses(string fault) {
            var config = Valid();
            config.Validate();
            switch (fault) {
                case "server-http": config.Server = "http://print.example/"; break;
                case "server-path": config.Server = "https://print.example/api"; break;
                case "token": config.Token = ""; break;
                case "sumatra": config.SumatraPath = Path.Combine(DataFolder.Home, "missing.exe"); break;
                case "no-printer": config.Printers.Clear(); break;
                case "tray-comma": config.Printers[0].Trays[0].Tray = "Tray,1"; break;
                case "utility-tray": config.Printers[0].UtilityTray = "Tray 9"; break;
                case "no-rules": config.CraftRoutes.Clear(); break;
                case "rule-printer": config.CraftRoutes[0].PrinterName = "P2"; break;
                case "rule-tray": config.CraftRoutes[0].TrayName = "Tray 2"; break;
            }
            Assert.Throws<InvalidOperationException>(() => config.Validate());
        }

        [Fact]
        public void PruneRemovesOnlyDatedClientLogsOlderThanTheWindow() {
            Directory.CreateDirectory(AppPaths.Logs);
            Func<int, string> log = days => Path.Combine(AppPaths.Logs, "client-" + DateTime.Today.AddDays(-days).ToString("yyyy-MM-dd") + ".log");
            foreach (var path in new[] { log(10), log(2), log(1), Path.Combine(AppPaths.Logs, "client-old.log"), Path.Combine(AppPaths.Logs, "other.log") }) File.WriteAllText(path, "x");
            ClientLog.Prune(7);
            Assert.False(File.Exists(log(10)));
            Assert.True(File.Exists(log(2)));
            // A window below one day still keeps yesterday's log.
            ClientLog.Prune(0);
            Assert.False(File.Exists(log(2)));
            Assert.True(File.Exists(log(1)) && File.Exists(Path.Combine(AppPaths.Logs, "client-old.log")) && File.Exists(Path.Combine(AppPaths.Logs, "other.log")));
        }
    }
}
