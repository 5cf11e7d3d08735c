/*
 * Keeps crash-resistant print state as one JSON file per numeric job id, inside a folder named
 * from a hash of the server address and client id. Every public method takes one lock, so reads,
 * updates and key handling never interleave within one ledger instance. Writes go to a flushed
 * temporary file that then replaces or becomes the job file. Strict loading rejects any body whose
 * id, phase or status breaks the rules. Read and Entries turn such files into CORRUPT records,
 * while Update throws and leaves them untouched. A separate reprint-key file per job is created
 * once and reused until it is cleared.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Security.Cryptography;
using System.Linq;

namespace Selvavio.PrintClient {
    /// <summary>Crash-safe per-job state, one file per job.</summary>
    public sealed class JobLedger {
        /// <summary>
        /// Per server/client folder; jobs from another server or client id never share this folder.
        /// </summary>
        readonly string directory;
        readonly object gate = new object();
        public JobLedger(string server, string clientId) {
            byte[] hash;
            // Trailing slashes are trimmed first, so a server value written with or without a
            // final slash maps to the same folder.
            using (var sha = SHA256.Create()) hash = sha.ComputeHash(Encoding.UTF8.GetBytes(server.TrimEnd('/') + "|" + clientId));
            // Only the first 12 hash bytes are used, giving a 24-character lowercase hex folder
            // name.
            string safe = BitConverter.ToString(hash, 0, 12).Replace("-", "").ToLowerInvariant();
            directory = Path.Combine(AppPaths.Root, "job-state", safe);
            Directory.CreateDirectory(directory);
        }
        string PathFor(string id) {
            // Only all-digit ids pass, and null or empty ones fail, so an id can never add path
            // separators or dots to the file name.
            if (!Regex.IsMatch(id ?? "", @"^\d+$")) throw new ArgumentException("任务编号无效。", "id");
            return Path.Combine(directory, id + ".json");
        }
        static JobState LoadStrict(string path, string id) {
            // The file read sits outside the try, so I/O errors reach the caller unchanged rather
            // than being reported as corruption.
            string json = File.ReadAllText(path, Encoding.UTF8);
            try {
                var state = Json.Serializer.Deserialize<JobState>(json);
                // RECEIPT and ACKED records must carry DONE, FAILED or UNKNOWN. PREPARING and
                // SUBMITTING records may have any status.
                if (state == null || state.Id != id || !new[] { "PREPARING", "SUBMITTING", "RECEIPT", "ACKED" }.Contains(state.Phase) || ((state.Phase == "RECEIPT" || state.Phase == "ACKED") && !new[] { "DONE", "FAILED", "UNKNOWN" }.Contains(state.Status))) throw new InvalidDataException("任务编号或状态无效。");
                return state;
            } catch (Exception ex) {
                // Any parse or rule failure, including the one above, becomes a single
                // InvalidDataException that says the file was kept.
                throw new InvalidDataException("任务 " + id + " 的本机账本损坏，原文件已保留，须人工核对出纸和服务端状态。", ex);
            }
        }
        /// <summary>
        /// Read a job without ever removing its ledger. The externally visible id comes from the trusted
        /// filename. A corrupt body cannot be translated into "PREPARING", because that would enable an
        /// unnecessary local reprint even if service-side ATTEMPTING/OBSERVED state may exist.
        /// </summary>
        static JobState LoadOrMarkCorrupt(string path, string id) {
            try { return LoadStrict(path, id); }
            catch (InvalidDataException ex) {
                // CreatedAt comes from the file's last write time, because the body cannot be
                // trusted.
                return new JobState { Id = id, Phase = "CORRUPT", Status = "UNKNOWN", Error = ex.Message,
                    FileName = Path.GetFileName(path), CreatedAt = new DateTimeOffset(File.GetLastWriteTimeUtc(path)).ToUnixTimeMilliseconds() };
            }
        }
        public JobState Read(string id) { lock (gate) { string p = PathFor(id); return File.Exists(p) ? LoadOrMarkCorrupt(p, id) : null; } }
        public JobState Update(string id, Action<JobState> change) {
            lock (gate) {
                string path = PathFor(id);
                // A corrupt file makes LoadStrict throw, so Update never overwrites it. A missing
                // file starts a record with only the Id set.
                var state = File.Exists(path) ? LoadStrict(path, id) : new JobState { Id = id };
                change(state);
                string temp = path + ".tmp", json = Json.Encode(state);
                byte[] bytes = new UTF8Encoding(false).GetBytes(json);
                // Flush(true) forces the bytes to disk before the swap, so a crash leaves either
                // the old file or the complete new one.
                using (var s = new FileStream(temp, FileMode.Create, FileAccess.Write, FileShare.None)) { s.Write(bytes, 0, bytes.Length); s.Flush(true); }
                // File.Replace needs an existing target, so the first write uses Move instead.
                if (File.Exists(path)) File.Replace(temp, path, null); else File.Move(temp, path);
                return state;
            }
        }
        public IList<JobState> Entries() {
            // The regex admits only names like 123.json. Anything else in the folder is ignored.
            lock (gate) return Directory.GetFiles(directory, "*.json")
                .Where(path => Regex.IsMatch(Path.GetFileName(path), @"^\d+\.json$"))
                .Select(path => LoadOrMarkCorrupt(path, Path.GetFileNameWithoutExtension(path)))
                .ToList();
        }
        /// <summary>
        /// Return the stable key for a local reprint of one observed job.
        /// </summary>
        public string ReprintKey(string id) {
            lock (gate) {
                // The key file sits beside the job file, for example 42.json.reprint-key.
                string path = PathFor(id) + ".reprint-key", existing;
                if (File.Exists(path)) {
                    existing = File.ReadAllText(path, Encoding.ASCII).Trim();
                    // A valid key is 32 lowercase hex characters, which is the Guid "N" format
                    // written below.
                    if (!Regex.IsMatch(existing, "^[a-f0-9]{32}$")) throw new InvalidDataException("补打请求记录损坏，请先核对服务端任务。");
                    return existing;
                }
                var bytes = Encoding.ASCII.GetBytes(Guid.NewGuid().ToString("N"));
                // CreateNew fails if the file already exists, so a key is never silently replaced.
                using (var stream = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None)) { stream.Write(bytes, 0, bytes.Length); stream.Flush(true); }
                return Encoding.ASCII.GetString(bytes);
            }
        }
        /// <summary>Remove the stored reprint key of a job.</summary>
        public void ClearReprintKey(string id) { lock (gate) { File.Delete(PathFor(id) + ".reprint-key"); } }
    }
}
