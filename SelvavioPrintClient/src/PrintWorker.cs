/*
 * Runs a background loop that sends heartbeats, recovers jobs left unfinished by an earlier run,
 * sends receipts, polls the service for jobs and prints them. Each step is written to a JobLedger
 * before the loop moves on. The ledger is created on the first successful heartbeat from the
 * client id the service returns. Until recovery completes, no jobs are polled and no reprints are
 * accepted. A job moves through PREPARING, SUBMITTING, RECEIPT (DONE, FAILED or UNKNOWN) and
 * ACKED. After an interruption, PREPARING becomes FAILED and SUBMITTING becomes UNKNOWN, so the
 * client does not print those jobs again on its own. Acknowledged downloads are deleted only when
 * the service allows it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;

namespace Selvavio.PrintClient {
    public sealed class PrintWorker : IDisposable {
        readonly ClientConfig config;
        readonly ServiceApi api;
        readonly PrintEngine engine;
        Thread thread;
        /// <summary>
        /// Written by Stop on a caller thread and read by the loop thread, hence volatile.
        /// </summary>
        volatile bool stopping;
        JobLedger ledger;
        /// <summary>
        /// True only after a recovery pass that returned fewer than 200 ids. Any non-service error
        /// in the loop resets it.
        /// </summary>
        bool recovered;
        bool busy;
        public event Action<string> StatusChanged;
        public event Action<PrintJob> JobStarted;

        public PrintWorker(ClientConfig config) { this.config = config; api = new ServiceApi(config); engine = new PrintEngine(config); }
        void Status(string text) {
            var handler = StatusChanged;
            if (handler == null) return;
            foreach (Action<string> observer in handler.GetInvocationList()) {
                try { observer(text); }
                // The tray window may close while a poll is still running; polling remains authoritative.
                catch (Exception error) { ClientLog.Write("WARN", "状态界面通知失败：" + error.Message); }
            }
        }
        public bool IsBusy { get { return busy; } }
        /// <summary>
        /// Re-reads every ledger file on each call.
        /// </summary>
        public bool HasPendingReceipts { get { return ledger != null && ledger.Entries().Any(e => e.Phase == "RECEIPT"); } }

        public void Start() {
            // Start does nothing while a thread exists, including after a Stop that timed out.
            // Validate can throw before any thread is created.
            if (thread != null) return;
            config.Validate(); stopping = false;
            thread = new Thread(Loop) { IsBackground = true, Name = "SelvavioPrintWorker" }; thread.Start();
        }
        /// <summary>Normal operating-system shutdown and any update/restart path must finish this call.</summary>
        public void Stop() {
            stopping = true;
            // When called on the worker thread itself, Stop only sets the flag, because joining
            // its own thread would never return.
            if (thread != null && !ReferenceEquals(Thread.CurrentThread, thread)) {
                // Waits up to 130 seconds. On timeout, thread stays set, so Start cannot launch a
                // second loop.
                if (!thread.Join(130000)) throw new TimeoutException("打印任务仍在处理，请稍后再退出或修改设置。");
                thread = null;
            }
        }
        void Loop() {
            // MinValue makes the heartbeat and the receipt/poll step both run on the first pass.
            DateTime nextHeartbeat = DateTime.MinValue; DateTime nextReceiptFlush = DateTime.MinValue;
            while (!stopping) {
                try {
                    if (DateTime.UtcNow >= nextHeartbeat) { Heartbeat(); nextHeartbeat = DateTime.UtcNow.AddSeconds(60); }
                    // Polling waits for both the ledger and a finished recovery, which are set up
                    // by Heartbeat.
                    if (ledger != null && recovered && DateTime.UtcNow >= nextReceiptFlush) {
                        FlushReceipts();
                        // Jobs are not polled while any receipt is still unsent. The service is
                        // asked again five seconds later.
                        if (HasPendingReceipts) { nextReceiptFlush = DateTime.UtcNow.AddSeconds(5); continue; }
                        // The download delay is clamped to between 0 and 60 minutes. For example,
                        // a setting of 90 sends 60.
                        foreach (var job in api.Poll(Math.Max(0, Math.Min(60, config.DownloadDelayMinutes)))) {
                            if (stopping) break;
                            Execute(job);
                        }
                        nextReceiptFlush = DateTime.UtcNow.AddSeconds(5);
                    }
                } catch (ServiceException ex) {
                    Status(ex.NeedsNewToken ? "令牌无效或权限不足" : "服务错误，稍后重试");
                    ClientLog.Write("WARN", "服务请求失败：" + ex.Message);
                    // A token or permission problem delays the next heartbeat by 60 seconds, and
                    // other service errors by 15.
                    nextHeartbeat = DateTime.UtcNow.AddSeconds(ex.NeedsNewToken ? 60 : 15);
                    nextReceiptFlush = DateTime.UtcNow.AddSeconds(15);
                } catch (Exception ex) {
                    // Forces a new recovery pass on the next heartbeat before any further polling.
                    recovered = false;
                    Status("连接或打印异常，请查看日志");
                    ClientLog.Write("ERROR", ex.ToString());
                    nextHeartbeat = DateTime.UtcNow.AddSeconds(15);
                    nextReceiptFlush = DateTime.UtcNow.AddSeconds(15);
                }
                // Waits one second in 200 ms slices, so a Stop request is noticed quickly.
                for (int i = 0; i < 5 && !stopping; i++) Thread.Sleep(200);
            }
            Status("已停止");
        }
        void Heartbeat() {
            string id = api.Heartbeat(config.Printers);
            if (ledger == null) {
                // The ledger is created only once. Later heartbeats do not change its folder.
                ledger = new JobLedger(config.Server, id);
                foreach (var state in ledger.Entries()) {
                    // Local records left from an earlier run. Jobs still PREPARING never reached
                    // the printer and become FAILED. Jobs still SUBMITTING may have printed and
                    // become UNKNOWN.
                    if (state.Phase == "PREPARING") ledger.Update(state.Id, s => { s.Phase = "RECEIPT"; s.Status = "FAILED"; s.Error = "客户端在提交打印机前中断；此任务未由本客户端送印。"; });
                    else if (state.Phase == "SUBMITTING") ledger.Update(state.Id, s => { s.Phase = "RECEIPT"; s.Status = "UNKNOWN"; s.Error = "客户端在提交打印机时中断，请核对纸张，勿自动重印。"; });
                }
            }
            if (!recovered) RecoverClaims();
            FlushReceipts(); RetainOrDelete(); ClientLog.Prune(config.LogRetentionDays);
            Status(ledger.Entries().Any(e => e.Phase == "CORRUPT") ? "在线；本机账本损坏，请人工核对" : "在线");
        }
        void RecoverClaims() {
            // Ids the service still sees as unsettled for this client. Local records in RECEIPT,
            // ACKED or CORRUPT are left as they are.
            var unsettled = api.Recovery().ToList();
            foreach (var id in unsettled) {
                var state = ledger.Read(id);
                if (state != null && state.Phase == "PREPARING") ledger.Update(id, s => { s.Phase = "RECEIPT"; s.Status = "FAILED"; s.Error = "客户端在提交打印机前中断；此任务未由本客户端送印。"; });
                else if (state == null || state.Phase == "SUBMITTING") ledger.Update(id, s => { s.Phase = "RECEIPT"; s.Status = "UNKNOWN"; s.Error = "客户端曾中断且设备结果未确认，请人工核对，勿自动重印。"; });
            }
            FlushReceipts();
            // With 200 or more ids, recovery counts as incomplete and runs again on the next
            // heartbeat, so polling stays blocked.
            recovered = unsettled.Count < 200;
            if (!recovered) Status("恢复任务过多，继续核对后接单");
        }
        void FlushReceipts() {
            foreach (var state in ledger.Entries().Where(e => e.Phase == "RECEIPT")) {
                // ACKED is written only after Acknowledge succeeds. A failure leaves the job in
                // RECEIPT for the next flush.
                try { api.Acknowledge(state); ledger.Update(state.Id, s => { s.Phase = "ACKED"; }); }
                catch (Exception ex) { ClientLog.Write("WARN", "任务 " + state.Id + " 回执待重试：" + ex.Message); }
            }
        }
        static string SafeSegment(string input) {
            // Path-forbidden characters and line breaks become underscores, and trailing dots are
            // removed. For example "A/B." becomes "A_B".
            string safe = Regex.Replace(input ?? "", @"[\\/:*?""<>|\r\n]", "_").Trim().TrimEnd('.');
            // Windows reserved device names are invalid path segments even with an extension (case-insensitive DOS mapping).
            if (string.IsNullOrEmpty(safe) || safe == "." || Regex.IsMatch(safe, @"^(CON|PRN|AUX|NUL|COM[1-9]|LPT[1-9])(?:\..*)?$", RegexOptions.IgnoreCase)) return "order";
            // Names are cut to 80 characters, and any dots left at the cut are trimmed.
            return safe.Length <= 80 ? safe : safe.Substring(0, 80).TrimEnd('.');
        }
        string Folder(PrintJob job) {
            DateTime now = DateTime.Today;
            // Uses the local date when the job runs. For example, order A1 on 5 March goes to
            // DownloadDirectory\3月\3.5\A1.
            return Path.Combine(config.DownloadDirectory, now.Month + "月", now.Month + "." + now.Day, SafeSegment(job.OrderNumber));
        }
        void Execute(PrintJob job) {
            var existing = ledger.Read(job.Id);
            // Any existing record, even a finished one, stops this job from printing again. Only
            // pending receipts are retried.
            if (existing != null) {
                // A corrupt-but-visible record blocks the same id but must not stop other printers/jobs.
                if (existing.Phase == "CORRUPT") Status("任务 " + job.Id + " 的本机账本损坏，已暂停此任务，请人工核对");
                FlushReceipts(); return;
            }
            // submitted tells apart failures before the printer handoff (FAILED) from failures
            // after it (UNKNOWN).
            busy = true; bool submitted = false;
            try {
                // PREPARING is recorded before any download or print, so a crash from here on is
                // detected at the next start.
                ledger.Update(job.Id, s => { s.Phase = "PREPARING"; s.CreatedAt = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(); s.OrderNumber = job.OrderNumber; s.FileName = job.FileName; s.JobType = job.Type; });
                var started = JobStarted; if (started != null) { try { started(job); } catch (Exception ex) { ClientLog.Write("WARN", "任务界面通知失败：" + ex.Message); } }
                Directory.CreateDirectory(config.DownloadDirectory);
                string root = Path.GetPathRoot(Path.GetFullPath(config.DownloadDirectory));
                // Free space is counted in decimal GB (10^9 bytes). A threshold of zero or less
                // turns the check off.
                double free = new DriveInfo(root).AvailableFreeSpace / 1000000000.0;
                if (config.DiskThresholdGb > 0 && free < config.DiskThresholdGb) throw new IOException("存储盘剩余空间低于 " + config.DiskThresholdGb + " GB。");
                string folder = Folder(job);
                // SEPARATOR jobs download nothing, and the engine receives a null file.
                string downloaded = job.Type == "SEPARATOR" ? null : api.DownloadWithRetry(job, folder);
                if (downloaded != null) ledger.Update(job.Id, s => { s.File = downloaded; });
                // The engine calls this back with the printer name. From that point a failure is
                // recorded as UNKNOWN, not FAILED.
                engine.Submit(job, downloaded, folder, printerName => {
                    ledger.Update(job.Id, s => { s.Phase = "SUBMITTING"; s.PrinterName = printerName; });
                    submitted = true;
                });
                // DONE only means the print component returned without error; the paper output is
                // not confirmed.
                ledger.Update(job.Id, s => { s.Phase = "RECEIPT"; s.Status = "DONE"; s.Error = ""; });
                FlushReceipts(); Status("打印组件返回成功，待核对出纸：" + job.FileName);
                ClientLog.Write("INFO", "任务 " + job.Id + " 的打印组件返回成功；队列与实际出纸仍待核对。");
            } catch (Exception ex) {
                string status = submitted ? "UNKNOWN" : "FAILED";
                ledger.Update(job.Id, s => { s.Phase = "RECEIPT"; s.Status = status; s.Error = submitted ? "设备可能已接单，请核对出纸，勿直接重印。" : ex.Message; });
                FlushReceipts(); Status("任务失败：" + ex.Message);
                ClientLog.Write("ERROR", "任务 " + job.Id + "：" + ex);
            } finally { busy = false; }
        }
        void RetainOrDelete() {
            if (config.KeepFiles) return;
            // Candidates are acknowledged jobs whose downloaded file is recorded and has not yet
            // been deleted.
            List<JobState> complete = ledger.Entries().Where(e => e.Phase == "ACKED" && !string.IsNullOrWhiteSpace(e.File) && e.FileDeletedAt == 0).ToList();
            for (int offset = 0; offset < complete.Count; offset += 100) {
                List<JobState> batch = complete.Skip(offset).Take(100).ToList();
                // The service is asked about at most 100 ids at a time and returns the ids whose
                // files may be deleted.
                HashSet<string> allowed = new HashSet<string>(api.Retention(batch.Select(e => e.Id)));
                foreach (var state in batch.Where(e => allowed.Contains(e.Id))) {
                    string downloadRoot = Path.GetFullPath(config.DownloadDirectory).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
                    string path = Path.GetFullPath(state.File);
                    // A file is deleted only if it lies under the download folder and is named
                    // like job-42.pdf or job-42.html. Any other recorded path is skipped.
                    if (!path.StartsWith(downloadRoot, StringComparison.OrdinalIgnoreCase) || !Regex.IsMatch(Path.GetFileName(path), @"^job-\d+\.(pdf|html)$", RegexOptions.IgnoreCase)) continue;
                    // Only IOException is caught here. Other exceptions leave this method and end
                    // the current heartbeat.
                    try { TryDelete(path); ledger.Update(state.Id, s => s.FileDeletedAt = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()); }
                    catch (IOException ex) { ClientLog.Write("WARN", "任务文件待清理：" + ex.Message); }
                }
            }
        }
        static void TryDelete(string path) { if (File.Exists(path)) File.Delete(path); }
        public object Search(string orderNumber) {
            // Accepts 4 to 80 letters, digits, underscores or hyphens.
            if (!Regex.IsMatch(orderNumber ?? "", @"^[A-Za-z0-9_-]{4,80}$")) throw new ArgumentException("请输入完整订单号。");
            return api.Search(orderNumber);
        }

        public object Pool() { return api.Pool(); }

        /// <summary>Submit a local duplicate print after the operator has explicitly confirmed the job number.</summary>
        public object Reprint(string jobId) {
            if (!Regex.IsMatch(jobId ?? "", @"^\d+$")) throw new ArgumentException("任务编号无效。");
            if (stopping || thread == null) throw new InvalidOperationException("打印服务已停止，不能发起补打。");
            // Recovery must finish before we inspect the ledger or create a second reprint identifier.
            if (ledger == null || !recovered) throw new InvalidOperationException("请先恢复打印服务连接。");
            // Runs after recovery, so any interrupted record has already been moved to RECEIPT.
            var previous = ledger.Read(jobId);
            if (previous != null && previous.Phase == "CORRUPT") throw new InvalidOperationException("此任务的本机账本损坏，须先核对出纸及服务端状态，不能直接补打。");
            // If api.Reprint throws, the key stays on disk, so a retry sends the same key to the
            // service.
            string key = ledger.ReprintKey(jobId);
            var result = api.Reprint(jobId, key);
            // The replay key is no longer required after the service returns an accepted response.
            ledger.ClearReprintKey(jobId);
            return result;
        }

        /// <summary>
        /// Returns the 30 newest records by CreatedAt. Corrupt records are ordered by their file's
        /// last write time.
        /// </summary>
        public IList<JobState> RecentJobs() { return ledger == null ? new List<JobState>() : ledger.Entries().OrderByDescending(item => item.CreatedAt).Take(30).ToList(); }
        /// <summary>
        /// Disposing stops the worker and can throw the same TimeoutException as Stop.
        /// </summary>
        public void Dispose() { Stop(); }
    }
}
