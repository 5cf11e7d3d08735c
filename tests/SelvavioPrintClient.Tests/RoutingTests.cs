using System;
using System.Collections.Generic;
using Xunit;

namespace Selvavio.PrintClient {
    public class RoutingTests {
        static PrintJob Doc(string duplex, string orientation) {
            return new PrintJob { Id = "1", Type = "DOC", Parameters = new Dictionary<string, object> {
                { "paper", new Dictionary<string, object> { { "size", "A4" }, { "type", "PLAIN" }, { "weight", "70g" } } },
                { "print", new Dictionary<string, object> { { "print_mode", "BW" } } }, { "duplex", duplex }, { "orientation", orientation } } };
        }

        [Fact]
        public void ChooseRefusesUnknownAssignedPrinterUnmatchedJobAndMissingTray() {
            var config = ConfigTests.Valid();
            var assigned = Doc("SIMPLEX", "PORTRAIT"); assigned.PrinterId = "7"; assigned.PrinterName = "P9";
            Assert.Throws<InvalidOperationException>(() => PrintRouting.Choose(config, assigned));
            config.CraftRoutes[0].PaperCode = "A3-PLAIN-70";
            Assert.Throws<InvalidOperationException>(() => PrintRouting.Choose(config, Doc("SIMPLEX", "PORTRAIT")));
            config.CraftRoutes[0].PaperCode = "*"; config.CraftRoutes[0].TrayName = "Tray 2";
            Assert.Throws<InvalidOperationException>(() => PrintRouting.Choose(config, Doc("SIMPLEX", "PORTRAIT")));
        }

        [Fact]
        public void FlipBack180OnlyForLandscapeDuplex() {
            var config = ConfigTests.Valid();
            config.CraftRoutes[0].FlipBack180 = true;
            Assert.True(PrintRouting.Choose(config, Doc("DUPLEX", "LANDSCAPE")).FlipBack180);
            Assert.False(PrintRouting.Choose(config, Doc("DUPLEX", "PORTRAIT")).FlipBack180);
            Assert.False(PrintRouting.Choose(config, Doc("SIMPLEX", "LANDSCAPE")).FlipBack180);
            // The server's casing must not turn a duplex job into a simplex print.
            var lower = Doc("duplex", "landscape");
            Assert.Contains(",duplexshort,", PrintEngine.BuildPrintSettings(lower, PrintRouting.Choose(config, lower)));
        }

        [Theory]
        [InlineData("odd", ",odd")]
        [InlineData("EVEN", ",even")]
        [InlineData("5-2", null)]
        [InlineData("1-100001", null)]
        public void PageSelection(string pages, string ending) {
            var job = Doc("SIMPLEX", "PORTRAIT"); job.Parameters["page_selection"] = pages;
            var plan = new PrintPlan { Printer = new PrinterProfile { Name = "P1" } };
            if (ending == null) Assert.Throws<InvalidOperationException>(() => PrintEngine.BuildPrintSettings(job, plan));
            else Assert.EndsWith(ending, PrintEngine.BuildPrintSettings(job, plan));
        }
    }
}
