using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Selvavio.Stubs;
using Xunit;

namespace Selvavio.PrintClient {
    /// <summary>The client's own code against the stand-in print service on loopback.</summary>
    public class StandInServiceTests {
        sealed class Host : IDisposable {
            public readonly ClientConfig Config = ConfigTests.Valid();
            readonly PrintService service;
            public Host(int delayMinutes, params string[] jobs) {
                string folder = Path.Combine(DataFolder.Home, Guid.NewGuid().ToString("N"));
                Directory.CreateDirectory(folder);
                File.WriteAllText(Path.Combine(folder, "a.pdf"), "%PDF-1.4\n%%EOF");
                File.WriteAllText(Path.Combine(folder, "jobs.json"), "[" + String.Join(",", jobs) + "]", Encoding.UTF8);
                var probe = new TcpListener(IPAddress.Loopback, 0); probe.Start(); int port = ((IPEndPoint)probe.LocalEndpoint).Port; probe.Stop();
                service = new PrintService(port, "stand-in-token", Path.Combine(folder, "jobs.json"));
                Config.Server = "http://127.0.0.1:" + port + "/"; Config.Token = "stand-in-token"; Config.SumatraPath = "/bin/true";
                Config.DownloadDirectory = Path.Combine(folder, "downloads"); Config.DownloadDelayMinutes = delayMinutes; Config.DiskThresholdGb = 0;
            }
            public void Dispose() { service.Dispose(); }
        }

        static string Doc(string order) { return "{\"order_no\":\"" + order + "\",\"job_type\":\"DOC\",\"file\":\"a.pdf\",\"params\":{}}"; }
        static List<Dictionary<string, object>> Rows(object data) { return Json.Items(data).Select(Json.Object).ToList(); }
        static void Until(Func<bool> done) {
            var deadline = DateTime.UtcNow.AddSeconds(30);
            while (!done()) { Assert.True(DateTime.UtcNow < deadline, "timed out"); Thread.Sleep(100); }
        }
        static bool Settled(PrintWorker worker, string order) { return Rows(worker.Search(order)).All(r => r["job_status"] as string != "WAITING" && r["job_status"] as string != "CLAIMED"); }

        [Fact]
        public void SearchSendsOnlyWholeOrderNumbersAndListsThatOrder() {
            using (var host = new Host(60, Doc("ORDER-A"), Doc("ORDER-A"), Doc("ORDER-B"))) {
                var worker = new PrintWorker(host.Config);
                Assert.Throws<ArgumentException>(() => worker.Search("A-1"));
                var rows = Rows(worker.Search("ORDER-A"));
                Assert.Equal(new[] { "1", "2" }, rows.Select(r => Json.Text(r["id"])));
                Assert.All(rows, r => Assert.Equal("WAITING", r["job_status"]));
            }
        }

        [Fact]
        public void PoolPreviewClaimsNothing() {
            using (var host = new Host(60, Doc("ORDER-A"), Doc("ORDER-B"))) {
                var worker = new PrintWorker(host.Config);
                Assert.Equal(2, Rows(worker.Pool()).Count);
                Assert.Equal(2, Rows(worker.Pool()).Count);
            }
        }

        [Fact]
        public void ReprintKeepsItsKeyAfterAFailureAndClearsItAfterSuccess() {
            using (var host = new Host(0, Doc("ORDER-R")))
            using (var worker = new PrintWorker(host.Config)) {
                worker.Start();
                Until(() => Settled(worker, "ORDER-R"));
                Assert.Throws<ServiceException>(() => worker.Reprint("99"));
                Func<string, string[]> keys = id => Directory.GetFiles(Path.Combine(AppPaths.Root, "job-state"), id + ".json.reprint-key", SearchOption.AllDirectories);
                Assert.Single(keys("99"));
                worker.Reprint("1");
                Assert.Empty(keys("1"));
                Assert.Equal(2, Rows(worker.Search("ORDER-R")).Count);
            }
        }

        [Fact]
        public void RetentionDeletesOnlyApprovedJobFilesInsideTheDownloadFolder() {
            using (var host = new Host(0, Doc("ORDER-K"), Doc("ORDER-K"), Doc("ORDER-K"), "{\"order_no\":\"ORDER-K\",\"job_type\":\"DOC\",\"file\":\"a.pdf\",\"params\":{},\"printer_name\":\"Elsewhere\"}")) {
                host.Config.KeepFiles = false;
                using (var worker = new PrintWorker(host.Config)) { worker.Start(); Until(() => Settled(worker, "ORDER-K")); }
                var ledger = new JobLedger(host.Config.Server, new ServiceApi(host.Config).Heartbeat(host.Config.Printers));
                // Job 2's file is moved out of the download folder, job 3's renamed inside it.
                string outside = Path.Combine(DataFolder.Home, Guid.NewGuid().ToString("N") + "-job-2.pdf"), renamed = Path.Combine(host.Config.DownloadDirectory, "kept.pdf");
                File.Move(ledger.Read("2").File, outside); ledger.Update("2", s => s.File = outside);
                File.Move(ledger.Read("3").File, renamed); ledger.Update("3", s => s.File = renamed);
                Assert.Equal("FAILED", ledger.Read("4").Status);
                using (var worker = new PrintWorker(host.Config)) { worker.Start(); Until(() => ledger.Read("1").FileDeletedAt != 0); }
                Assert.False(File.Exists(ledger.Read("1").File));
                Assert.True(File.Exists(outside) && File.Exists(renamed) && File.Exists(ledger.Read("4").File));
                Assert.True(ledger.Read("2").FileDeletedAt == 0 && ledger.Read("3").FileDeletedAt == 0 && ledger.Read("4").FileDeletedAt == 0);
            }
        }

        [Fact]
        public void WrongTokenNeedsANewToken() {
            using (var host = new Host(60)) {
                host.Config.Token = "wrong";
                var error = Assert.Throws<ServiceException>(() => new ServiceApi(host.Config).Heartbeat(host.Config.Printers));
                Assert.True(error.NeedsNewToken);
            }
        }
    }
}
