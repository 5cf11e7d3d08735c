// Stand-in for the print service that the client talks to (the real one is not to be had here).
// It serves the paths that ServiceApi calls on http://127.0.0.1:<port>/api/print-client/, with
// jobs read from a JSON file, and keeps their state in memory.
// Usage: mono PrintService.exe <port> <token> <jobs.json>
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

namespace Selvavio.Stubs {
    public sealed class PrintService : IDisposable {
        const string Prefix = "/api/print-client/";
        const string ClientId = "1";
        static readonly JavaScriptSerializer Serializer = new JavaScriptSerializer();
        readonly HttpListener listener = new HttpListener();
        readonly string token;
        readonly long firstId;
        readonly object gate = new object();
        readonly List<Job> jobs = new List<Job>();
        readonly Dictionary<string, string> reprints = new Dictionary<string, string>();

        sealed class Job {
            public long Id; public Dictionary<string, object> Fields; public byte[] Bytes; public string Sha, Etag;
            public DateTime CreatedAt; public string Status = "WAITING", Error = ""; public bool Claimed, Acked;
        }

        public static int Main(string[] args) {
            if (args.Length != 3) { Console.Error.WriteLine("usage: PrintService.exe <port> <token> <jobs.json>"); return 2; }
            // Numbered from the start time, so that no id repeats across runs, as with a real service.
            using (new PrintService(int.Parse(args[0]), args[1], args[2], DateTimeOffset.UtcNow.ToUnixTimeMilliseconds())) {
                Console.WriteLine("print service on http://127.0.0.1:" + args[0] + "/");
                Thread.Sleep(Timeout.Infinite);
            }
            return 0;
        }

        /// <summary>Each entry of the jobs file holds the job's wire fields (order_no, job_type, params, printer_name, ...) and "file", relative to the jobs file.</summary>
        public PrintService(int port, string token, string jobsFile, long firstId = 1) {
            this.token = token; this.firstId = firstId;
            string folder = Path.GetDirectoryName(Path.GetFullPath(jobsFile));
            foreach (Dictionary<string, object> entry in (object[])Serializer.DeserializeObject(File.ReadAllText(jobsFile))) {
                var fields = new Dictionary<string, object>(entry);
                object file; fields.TryGetValue("file", out file); fields.Remove("file");
                Add(fields, file == null ? null : File.ReadAllBytes(Path.Combine(folder, (string)file)), file == null ? "" : Path.GetFileName((string)file));
            }
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        Job Add(Dictionary<string, object> fields, byte[] bytes, string fileName) {
            var job = new Job { Id = firstId + jobs.Count, Fields = fields, Bytes = bytes, CreatedAt = DateTime.UtcNow };
            job.Fields["file_name"] = fileName;
            if (fields.ContainsKey("printer_name")) job.Fields["printer_id"] = fields["printer_name"];
            if (bytes != null) {
                using (var sha = SHA256.Create()) job.Sha = BitConverter.ToString(sha.ComputeHash(bytes)).Replace("-", "").ToLowerInvariant();
                job.Etag = "\"" + job.Sha.Substring(0, 16) + "\"";
            }
            jobs.Add(job);
            return job;
        }

        void Serve() {
            while (listener.IsListening) {
                HttpListenerContext context;
                try { context = listener.GetContext(); } catch (Exception) { return; }
                try { Handle(context); } catch (Exception error) { Console.Error.WriteLine(error); }
                finally { try { context.Response.Close(); } catch (Exception) { } }
            }
        }

        static void Send(HttpListenerResponse response, int status, string code, object data, string message) {
            var body = Encoding.UTF8.GetBytes(Serializer.Serialize(new Dictionary<string, object> { { "code", code }, { "data", data }, { "message", message } }));
            response.StatusCode = status; response.ContentType = "application/json; charset=utf-8"; response.ContentLength64 = body.Length;
            response.OutputStream.Write(body, 0, body.Length);
        }

        static string Text(Dictionary<string, object> map, string key) { object value; return map != null && map.TryGetValue(key, out value) && value != null ? Convert.ToString(value) : ""; }
        static Dictionary<string, object> Map(Dictionary<string, object> map, string key) { object value; return map != null && map.TryGetValue(key, out value) ? value as Dictionary<string, object> : null; }

        void Handle(HttpListenerContext context) {
            var request = context.Request; var response = context.Response;
            if (request.Headers["X-Print-Token"] != token) { Send(response, 401, "UNAUTHORIZED", null, "令牌无效"); return; }
            string path = request.Url.AbsolutePath;
            if (!path.StartsWith(Prefix)) { Send(response, 404, "NOT_FOUND", null, "未知路径"); return; }
            string[] parts = path.Substring(Prefix.Length).Split('/');
            Dictionary<string, object> body = null;
            if (request.HttpMethod == "POST") using (var reader = new StreamReader(request.InputStream, Encoding.UTF8)) body = Serializer.DeserializeObject(reader.ReadToEnd()) as Dictionary<string, object>;
            lock (gate) {
                Job job = parts.Length == 3 && parts[0] == "jobs" ? jobs.FirstOrDefault(j => j.Id.ToString() == parts[1]) : null;
                if (path.EndsWith("/heartbeat")) Send(response, 200, "OK", new Dictionary<string, object> { { "client_id", ClientId } }, "");
                else if (path.EndsWith("/jobs/recovery")) Send(response, 200, "OK", jobs.Where(j => j.Claimed && !j.Acked).Select(j => j.Id.ToString()).ToList(), "");
                else if (path.EndsWith("/jobs/pool")) Send(response, 200, "OK", jobs.Where(j => !j.Claimed).Take(100).Select(PoolRow).ToList(), "");
                else if (path.EndsWith("/jobs/search")) Send(response, 200, "OK", jobs.Where(j => Text(j.Fields, "order_no") == request.QueryString["order_no"]).Select(SearchRow).ToList(), "");
                else if (path.EndsWith("/jobs")) {
                    // A waiting job is claimed by the polling client once it has waited the client's claim delay.
                    int delay; int.TryParse(request.QueryString["delay_minutes"], out delay);
                    var claimed = jobs.Where(j => !j.Claimed && j.CreatedAt.AddMinutes(delay) <= DateTime.UtcNow).Take(20).ToList();
                    foreach (var j in claimed) { j.Claimed = true; j.Status = "CLAIMED"; }
                    Send(response, 200, "OK", claimed.Select(Wire).ToList(), "");
                }
                else if (path.EndsWith("/files/retention")) {
                    var ids = ((System.Collections.IEnumerable)body["job_ids"]).Cast<object>().Select(Convert.ToString);
                    Send(response, 200, "OK", ids.Where(id => jobs.Any(j => j.Id.ToString() == id && j.Acked && j.Status == "DONE")).ToList(), "");
                }
                else if (job == null) Send(response, 404, "NOT_FOUND", null, "任务不存在");
                else if (parts[2] == "file") SendFile(request, response, job);
                else if (parts[2] == "ack") { job.Acked = true; job.Status = Text(body, "status"); job.Error = Text(body, "error"); Send(response, 200, "OK", null, ""); }
                else if (parts[2] == "reprint") Reprint(response, job, Text(body, "request_key"));
                else Send(response, 404, "NOT_FOUND", null, "未知路径");
            }
        }

        void Reprint(HttpListenerResponse response, Job job, string key) {
            string copy;
            // One request key requeues once; a repeated request gets the same copy back.
            if (!reprints.TryGetValue(key, out copy)) {
                if (Text(job.Fields, "job_type") != "DOC" || (job.Status != "DONE" && job.Status != "FAILED")) { Send(response, 409, "NOT_REPRINTABLE", null, "仅能补打已完成或失败的文档任务"); return; }
                copy = Add(new Dictionary<string, object>(job.Fields), job.Bytes, Text(job.Fields, "file_name")).Id.ToString();
                reprints[key] = copy;
            }
            Send(response, 200, "OK", new Dictionary<string, object> { { "job_id", copy } }, "");
        }

        static void SendFile(HttpListenerRequest request, HttpListenerResponse response, Job job) {
            if (job.Bytes == null) { Send(response, 404, "NOT_FOUND", null, "任务没有文件"); return; }
            long offset = 0; string range = request.Headers["Range"];
            if (range != null && range.StartsWith("bytes=") && range.EndsWith("-") && long.TryParse(range.Substring(6, range.Length - 7), out offset) && offset >= job.Bytes.Length) {
                response.StatusCode = 416; response.AddHeader("Content-Range", "bytes */" + job.Bytes.Length); return;
            }
            response.ContentType = Text(job.Fields, "job_type") == "WAYBILL_HTML" ? "text/html; charset=utf-8" : "application/pdf";
            response.AddHeader("ETag", job.Etag);
            if (offset > 0) { response.StatusCode = 206; response.AddHeader("Content-Range", "bytes " + offset + "-" + (job.Bytes.Length - 1) + "/" + job.Bytes.Length); }
            response.ContentLength64 = job.Bytes.Length - offset;
            response.OutputStream.Write(job.Bytes, (int)offset, (int)(job.Bytes.Length - offset));
        }

        static Dictionary<string, object> Wire(Job job) {
            var wire = new Dictionary<string, object>(job.Fields) { { "job_id", job.Id.ToString() } };
            if (job.Bytes != null) { wire["file_sha256"] = job.Sha; wire["file_etag"] = job.Etag; wire["file_size_bytes"] = job.Bytes.Length; }
            return wire;
        }

        static Dictionary<string, object> PoolRow(Job job) {
            var parameters = Map(job.Fields, "params");
            return new Dictionary<string, object> {
                { "id", job.Id.ToString() }, { "order_no", Text(job.Fields, "order_no") }, { "file_name", Text(job.Fields, "file_name") }, { "job_type", Text(job.Fields, "job_type") },
                { "paper_size", Text(Map(parameters, "paper"), "size") }, { "print_mode", Text(Map(parameters, "print"), "print_mode") }, { "duplex", Text(parameters, "duplex") },
                { "printer_name", Text(job.Fields, "printer_name") }, { "created_at", job.CreatedAt.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss") }
            };
        }

        static Dictionary<string, object> SearchRow(Job job) {
            return new Dictionary<string, object> { { "id", job.Id.ToString() }, { "job_type", Text(job.Fields, "job_type") }, { "file_name", Text(job.Fields, "file_name") }, { "job_status", job.Status }, { "error_message", job.Error } };
        }

        public void Dispose() { listener.Close(); }
    }
}
