/*
 * Runs an end-to-end self-test of the print client against an in-process loopback HTTP server. The
 * same executable also stands in for the external print and browser programs when it is launched
 * with those arguments. MockServer handles one request per connection on a background thread and
 * routes by path suffix. It serves canned JSON, whole, partial, truncated or 416 file replies, and
 * records in latching flags and counters what the client sent. Main seeds a ledger, runs a worker
 * until five acks arrive, and checks the ledger and server flags. It then plants damaged ledger
 * files and runs a second worker. It ends with direct download, reprint-key, validation, routing
 * and print-settings checks. The server's first-request behaviours fire once per process, so each
 * scenario runs only once and in this order.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace Selvavio.PrintClient
{
    /// <summary>
    /// Static holder for the shared test bodies, the mock server and Main. Main is also the entry
    /// point when this executable is started as the fake printer or the fake browser.
    /// </summary>
    internal static class SelfTest
    {
        /// <summary>
        /// Returns the SHA-256 as lowercase hex with no separators, which is the format compared
        /// with file_sha256.
        /// </summary>
        private static string Sha(byte[] bytes)
        {
            // A new hash object is created on every call, so the server thread and Main never
            // share one instance, and the using block disposes it.
            using (SHA256 sha = SHA256.Create())
            {
                // BitConverter.ToString gives uppercase pairs joined by dashes. Removing the
                // dashes and lowercasing gives 64 characters, for example bytes AB 01 become
                // "AB-01" and then "ab01".
                return BitConverter.ToString(sha.ComputeHash(bytes)).Replace("-", "").ToLowerInvariant();
            }
        }

        /// <summary>
        /// A 14-byte minimal PDF that begins with the PDF header. It is the body of most file
        /// routes, and its hash and length are the expected values in the job descriptors and in
        /// Main's download checks.
        /// </summary>
        private static readonly byte[] PdfBytes = Encoding.ASCII.GetBytes("%PDF-1.4\n%%EOF");
        /// <summary>
        /// The HTML waybill served for job 3. Job(3) takes its hash and length from these same
        /// bytes, so the client's verification of job 3 can only pass if it saves them unchanged.
        /// </summary>
        private static readonly byte[] HtmlBytes = Encoding.UTF8.GetBytes(
            "<!doctype html><html><meta charset=utf-8><style>@page{size:100mm 180mm}</style><p>Waybill 3</p></html>");

        /// <summary>
        /// A minimal HTTP/1.1 server that answers exactly one request per connection and always
        /// sends Connection: close. Main reads its flags and counters after each worker has been
        /// stopped.
        /// </summary>
        private sealed class MockServer : IDisposable
        {
            private readonly TcpListener listener;
            private readonly Thread serverThread;
            /// <summary>
            /// Volatile because Dispose sets it on the calling thread while Serve reads it on the
            /// server thread.
            /// </summary>
            private volatile bool stopped;
            /// <summary>
            /// The three "all" flags start true and are only ever cleared, so a single bad request
            /// fails the whole run even if every later request is correct.
            /// </summary>
            private volatile bool allAuthorized = true;
            private volatile bool allPrintersRecorded = true;
            private volatile bool allTraysSerialized = true;
            /// <summary>
            /// The poll and ack counters change only through Interlocked and are read through plain
            /// properties. Main polls AckCount while the client is still running.
            /// </summary>
            private int polls;
            private int acks;
            /// <summary>
            /// An int rather than a bool so that Interlocked.Exchange can read and clear it in one
            /// atomic step; 1 means the next poll gets the two-job batch.
            /// </summary>
            private int corruptBatchPending;
            private volatile bool corruptFileWasRequested;
            private volatile bool rangeWasRequested;
            private volatile bool interruptedRangeWasRequested;
            /// <summary>
            /// Attempt counters for routes 10 and 13, which act differently on their first request.
            /// They are never reset, so those scenarios only work once per server.
            /// </summary>
            private int interruptedAttempts;
            private int invalidRangeAttempts;
            private volatile bool invalidRangeWasRequested;

            public bool CorruptFileWasRequested { get { return corruptFileWasRequested; } }
            /// <summary>
            /// Arms the two-job batch for the next poll only; Serve clears the flag when it hands
            /// the batch out.
            /// </summary>
            public void OfferCorruptBatch() { Interlocked.Exchange(ref corruptBatchPending, 1); }
            /// <summary>
            /// Reports the loopback port the system assigned, which Main puts into the client's
            /// server address.
            /// </summary>
            public int Port { get { return ((IPEndPoint)listener.LocalEndpoint).Port; } }
            /// <summary>
            /// Main waits on this value, and the final checks need it to be exact: 5 after the
            /// first worker and 6 after the second.
            /// </summary>
            public int AckCount { get { return acks; } }
            public int PollCount { get { return polls; } }
            public bool AllPrintersRecorded { get { return allPrintersRecorded; } }
            public bool AllAuthorized { get { return allAuthorized; } }
            public bool AllTraysSerialized { get { return allTraysSerialized; } }
            public bool RangeWasRequested { get { return rangeWasRequested; } }
            public bool InterruptedRangeWasRequested { get { return interruptedRangeWasRequested; } }
            public bool InvalidRangeWasRequested { get { return invalidRangeWasRequested; } }

            public MockServer()
            {
                // Port 0 lets the operating system choose a free loopback port. Port reads it back
                // once the listener has started.
                listener = new TcpListener(IPAddress.Loopback, 0);
                // Because the listener is started here, a client connecting before Serve reaches
                // AcceptTcpClient waits in the backlog rather than being refused.
                listener.Start();
                // A background thread does not keep the process alive if Dispose's bounded Join
                // returns before the loop ends.
                serverThread = new Thread(Serve) { IsBackground = true };
                serverThread.Start();
            }

            /// <summary>
            /// Reads one line, ending at LF or at end of stream, and drops any CR. At end of stream
            /// it returns whatever was read so far, which may be empty.
            /// </summary>
            private static string Line(Stream stream)
            {
                // Bytes are read one at a time, so nothing past the header block is consumed. A
                // buffered reader would swallow body bytes that the Content-Length loop in Serve
                // expects to read from the stream.
                List<byte> bytes = new List<byte>();
                while (true)
                {
                    int value = stream.ReadByte();
                    if (value < 0 || value == 10) break;
                    if (value != 13) bytes.Add((byte)value);
                }
                // ASCII decoding turns any non-ASCII byte into '?'. This only touches the request
                // line and headers, because the body is read separately and decoded as UTF-8.
                return Encoding.ASCII.GetString(bytes.ToArray());
            }

            /// <summary>
            /// Always sends 200 OK. Content-Length is the byte length of body, which for UTF-8 JSON
            /// with non-ASCII text is larger than its character count.
            /// </summary>
            private static void Reply(Stream stream, string contentType, byte[] body)
            {
                byte[] header = Encoding.ASCII.GetBytes(
                    "HTTP/1.1 200 OK\r\nContent-Type: " + contentType + "\r\nContent-Length: " + body.Length
                    + "\r\nConnection: close\r\n\r\n");
                stream.Write(header, 0, header.Length);
                stream.Write(body, 0, body.Length);
            }

            /// <summary>
            /// Every reply here carries ETag "pdf-v1", even for route 9, whose body is a different
            /// PDF. The client can only tell that body apart by its hash.
            /// </summary>
            private static void FileReply(Stream stream, byte[] body, string range, bool acceptRange)
            {
                // offset stays 0 whenever acceptRange is false or no Range header came, because
                // the TryParse in the condition then never runs. TrimEnd only strips trailing
                // dashes, so "bytes=5-10" leaves "5-10", fails to parse and gets a full reply.
                // Only the open-ended "bytes=N-" form can yield a partial reply.
                int offset = 0;
                // A partial reply is sent only when the route allows ranges and the offset falls
                // strictly inside the body. An offset of 0, one at or past the end, or a header
                // that cannot be parsed all fall back to a full 200 reply. For example, "bytes=5-"
                // on the 14-byte PDF returns bytes 5 to 13, giving Content-Length 9 and
                // "Content-Range: bytes 5-13/14".
                bool partial = acceptRange && range != null && range.StartsWith("bytes=", StringComparison.Ordinal)
                    && int.TryParse(range.Substring(6).TrimEnd('-'), out offset) && offset > 0 && offset < body.Length;
                int count = partial ? body.Length - offset : body.Length;
                // The Content-Range line is added only for 206. Its end index is the last byte
                // position, one less than the total length.
                byte[] header = Encoding.ASCII.GetBytes(
                    "HTTP/1.1 " + (partial ? "206 Partial Content" : "200 OK")
                    + "\r\nContent-Type: application/pdf\r\nContent-Length: " + count
                    + "\r\nETag: \"pdf-v1\"\r\n"
                    + (partial ? "Content-Range: bytes " + offset + "-" + (body.Length - 1) + "/" + body.Length + "\r\n" : "")
                    + "Connection: close\r\n\r\n");
                stream.Write(header, 0, header.Length);
                // The body is written starting at the offset, so a 206 reply carries only the tail
                // of the file and a 200 reply carries the whole file.
                stream.Write(body, offset, count);
            }

            /// <summary>
            /// Wraps a payload in the object with "code" set to "OK" and the payload under "data",
            /// which every JSON route in Serve returns.
            /// </summary>
            private static byte[] Envelope(object data)
            {
                return Encoding.UTF8.GetBytes(Json.Encode(new Dictionary<string, object> { { "code", "OK" }, { "data", data } }));
            }

            /// <summary>
            /// Builds a job descriptor. Id 3 is the HTML waybill and every other id, including 14
            /// and 17 from the batch, is a PDF document. Hash, size and ETag come from the same
            /// bytes and ETag the file routes serve, so the client's checks pass on the plain
            /// routes. All jobs share one order number and ask for one simplex copy.
            /// </summary>
            private static object Job(int id)
            {
                return new Dictionary<string, object>
                {
                    { "job_id", id.ToString() }, { "job_type", id == 3 ? "WAYBILL_HTML" : "DOC" },
                    { "order_no", "T202610010001" }, { "file_name", id == 3 ? "waybill.html" : "sample.pdf" },
                    { "file_sha256", Sha(id == 3 ? HtmlBytes : PdfBytes) }, { "file_size_bytes", (id == 3 ? HtmlBytes : PdfBytes).Length },
                    { "file_etag", id == 3 ? "\"html-v1\"" : "\"pdf-v1\"" }, { "params", new Dictionary<string, object> { { "copies", 1 }, { "duplex", "SIMPLEX" } } }
                };
            }

            /// <summary>
            /// Each pass accepts one connection, reads the request line, headers and body, writes
            /// one reply and closes. Failures in a single request are swallowed so that one bad
            /// connection does not end the server.
            /// </summary>
            private void Serve()
            {
                while (!stopped)
                {
                    try
                    {
                        using (TcpClient client = listener.AcceptTcpClient())
                        using (NetworkStream stream = client.GetStream())
                        {
                            // A 10-second receive timeout means a client that stalls mid-request
                            // makes a read throw instead of blocking this single server thread
                            // forever. The exception is caught at the bottom of the loop.
                            client.ReceiveTimeout = 10000;
                            // A request line such as "GET /jobs/6/file HTTP/1.1" splits into
                            // method, path with query, and version. Only the path is used
                            // afterwards.
                            string[] request = Line(stream).Split(' ');
                            // An empty line, as when a client connects and closes at once, splits
                            // into one element. The continue still disposes the client and stream
                            // before the next accept.
                            if (request.Length < 2) continue;
                            int length = 0;
                            bool authorized = false;
                            string range = null;
                            string header;
                            // Headers are read up to the blank line. Content-Length decides how
                            // much body is read afterwards, and a missing or unparsable value
                            // leaves it at 0, so no body is read.
                            while ((header = Line(stream)).Length > 0)
                            {
                                if (header.StartsWith("Content-Length:", StringComparison.OrdinalIgnoreCase))
                                    int.TryParse(header.Substring(15).Trim(), out length);
                                // The whole header line is compared, value included, so only an
                                // exact "X-Print-Token: local-test-token" with one space after the
                                // colon counts as authorized.
                                if (header.Equals("X-Print-Token: local-test-token", StringComparison.OrdinalIgnoreCase))
                                    authorized = true;
                                if (header.StartsWith("Range:", StringComparison.OrdinalIgnoreCase))
                                    range = header.Substring(6).Trim();
                            }
                            // A single request without the token clears the flag for the whole
                            // run.
                            if (!authorized) allAuthorized = false;
                            // Reads at most Content-Length bytes in chunks of up to 4096. If the
                            // client closes early, the bytes read so far are kept and parsed as
                            // the body.
                            byte[] buffer = new byte[4096];
                            MemoryStream raw = new MemoryStream();
                            while (length > 0)
                            {
                                int read = stream.Read(buffer, 0, Math.Min(length, buffer.Length));
                                if (read <= 0) break;
                                raw.Write(buffer, 0, read);
                                length -= read;
                            }
                            // Routes are tested in order, so the specific "/N/file" suffixes must
                            // come before the catch-all "/file". The leading slash keeps ids
                            // apart: "/jobs/13/file" does not match "/3/file" because the
                            // character before the 3 is "1", not "/".
                            string path = request[1];
                            if (path.EndsWith("/heartbeat"))
                            {
                                string body = Encoding.UTF8.GetString(raw.ToArray());
                                // The heartbeat body must carry the tray fields as the lowercase
                                // keys "slot", "tray" and "paper". A capitalised "Tray" key means
                                // the object was serialized with its member names, and that fails
                                // the check.
                                if (!body.Contains("\"slot\":\"手送\"") || !body.Contains("\"tray\":\"Test Bin\"")
                                    || !body.Contains("\"paper\":\"A4-PLAIN-70\"") || body.Contains("\"Tray\":"))
                                    allTraysSerialized = false;
                                // Client id "1" is the same id Main passes to JobLedger, so Main's
                                // ledgers read the files the worker wrote.
                                Reply(stream, "application/json", Envelope(new Dictionary<string, object> { { "client_id", "1" } }));
                            }
                            else if (path.EndsWith("/jobs/recovery")) Reply(stream, "application/json", Envelope(new string[0]));
                            else if (path.EndsWith("/jobs/pool"))
                                Reply(stream, "application/json", Envelope(new object[] { new Dictionary<string, object> { { "id", "88" }, { "order_no", "WX-88" }, { "job_type", "DOC" }, { "file_name", "sample.pdf" }, { "paper_size", "A4" }, { "print_mode", "BW" }, { "duplex", "SINGLE" } } }));
                            else if (path.Contains("/jobs?"))
                            {
                                // Increment returns the new value, so the first poll sees 1.
                                int count = Interlocked.Increment(ref polls);
                                // The exchange clears the flag, so the two-job batch is served to
                                // exactly one poll. Otherwise the first poll gets job 1, the
                                // second gets job 2, the third gets job 3, and every later poll
                                // gets job 1 again.
                                object[] jobs = Interlocked.Exchange(ref corruptBatchPending, 0) == 1
                                    ? new object[] { Job(14), Job(17) } : new object[] { Job(count == 3 ? 3 : count == 2 ? 2 : 1) };
                                Reply(stream, "application/json", Envelope(jobs));
                            }
                            else if (path.EndsWith("/3/file"))
                            {
                                // Built by hand rather than through Reply so that it can add the
                                // "html-v1" ETag that Job(3) promises.
                                byte[] head = Encoding.ASCII.GetBytes("HTTP/1.1 200 OK\r\nContent-Type: text/html\r\nContent-Length: "
                                    + HtmlBytes.Length + "\r\nETag: \"html-v1\"\r\nConnection: close\r\n\r\n");
                                stream.Write(head, 0, head.Length);
                                stream.Write(HtmlBytes, 0, HtmlBytes.Length);
                            }
                            else if (path.EndsWith("/5/file"))
                                Reply(stream, "text/html", Encoding.ASCII.GetBytes("not a PDF"));
                            else if (path.EndsWith("/7/file"))
                                Reply(stream, "application/pdf", Encoding.ASCII.GetBytes("invalid PDF"));
                            else if (path.EndsWith("/6/file"))
                            {
                                // The exact string "bytes=5-" is what a client resuming from the
                                // 5-byte partial file that Main plants should send.
                                if (range == "bytes=5-") rangeWasRequested = true;
                                FileReply(stream, PdfBytes, range, true);
                            }
                            else if (path.EndsWith("/8/file")) FileReply(stream, PdfBytes, range, false);
                            else if (path.EndsWith("/9/file")) FileReply(stream, Encoding.ASCII.GetBytes("%PDF-1.5\n%%EOF"), range, false);
                            else if (path.EndsWith("/10/file"))
                            {
                                // The first request sends the full Content-Length but writes only
                                // 5 bytes and then closes, which simulates a dropped connection.
                                // Every later request is answered with range support, so a retry
                                // can resume from byte 5.
                                if (Interlocked.Increment(ref interruptedAttempts) == 1)
                                {
                                    // The header announces all 14 bytes but only 5 follow before
                                    // the using block closes the connection, so the client sees a
                                    // short body.
                                    byte[] head = Encoding.ASCII.GetBytes("HTTP/1.1 200 OK\r\nContent-Type: application/pdf\r\nContent-Length: "
                                        + PdfBytes.Length + "\r\nETag: \"pdf-v1\"\r\nConnection: close\r\n\r\n");
                                    stream.Write(head, 0, head.Length);
                                    stream.Write(PdfBytes, 0, 5);
                                }
                                else
                                {
                                    if (range == "bytes=5-") interruptedRangeWasRequested = true;
                                    FileReply(stream, PdfBytes, range, true);
                                }
                            }
                            else if (path.EndsWith("/12/file"))
                            {
                                // This reply has no ETag and is truncated at 5 bytes. It imitates
                                // the old interface, where the client has no hash or identity it
                                // could use to resume.
                                byte[] head = Encoding.ASCII.GetBytes("HTTP/1.1 200 OK\r\nContent-Type: application/pdf\r\nContent-Length: "
                                    + PdfBytes.Length + "\r\nConnection: close\r\n\r\n");
                                stream.Write(head, 0, head.Length);
                                stream.Write(PdfBytes, 0, 5);
                            }
                            else if (path.EndsWith("/13/file"))
                            {
                                // The first request is answered with 416 whatever range it asked
                                // for. After that only full 200 replies are sent, so the client
                                // has to drop its partial file and start again from byte 0.
                                if (Interlocked.Increment(ref invalidRangeAttempts) == 1)
                                {
                                    if (range == "bytes=5-") invalidRangeWasRequested = true;
                                    byte[] head = Encoding.ASCII.GetBytes("HTTP/1.1 416 Range Not Satisfiable\r\nContent-Range: bytes */"
                                        + PdfBytes.Length + "\r\nContent-Length: 0\r\nConnection: close\r\n\r\n");
                                    stream.Write(head, 0, head.Length);
                                }
                                else FileReply(stream, PdfBytes, range, false);
                            }
                            else if (path.EndsWith("/14/file"))
                            {
                                // Job 14 is the one whose ledger file Main has truncated. Main
                                // requires this flag to stay false, showing that the client never
                                // downloaded it.
                                corruptFileWasRequested = true;
                                FileReply(stream, PdfBytes, range, false);
                            }
                            else if (path.EndsWith("/file")) FileReply(stream, PdfBytes, range, false);
                            else if (path.EndsWith("/ack"))
                            {
                                // The ack body is parsed as a JSON object, and the checks below
                                // read its printer_name and status fields.
                                Dictionary<string, object> body = Json.Object(Encoding.UTF8.GetString(raw.ToArray()));
                                // Every ack except job 11's must name the printer. Job 4's ack
                                // must report UNKNOWN. Job 11's ack must report FAILED and must
                                // not include a printer name. Any mismatch clears the single
                                // AllPrintersRecorded flag.
                                if (!path.EndsWith("/11/ack") && Json.Text(Json.Get(body, "printer_name")) != "TestPrinter")
                                    allPrintersRecorded = false;
                                if (path.EndsWith("/4/ack") && Json.Text(Json.Get(body, "status")) != "UNKNOWN")
                                    allPrintersRecorded = false;
                                if (path.EndsWith("/11/ack") && (Json.Text(Json.Get(body, "status")) != "FAILED" || Json.Get(body, "printer_name") != null))
                                    allPrintersRecorded = false;
                                // Counted whether or not the checks above passed, so AckCount
                                // measures how many acks arrived, not how many were correct.
                                Interlocked.Increment(ref acks);
                                Reply(stream, "application/json", Envelope(new Dictionary<string, object>()));
                            }
                            else if (path.EndsWith("/files/retention")) Reply(stream, "application/json", Envelope(new string[0]));
                            else Reply(stream, "application/json", Envelope(new string[0]));
                        }
                    }
                    catch (Exception) { if (stopped) break; }
                }
            }

            public void Dispose()
            {
                // The flag must be set before Stop so that the accept exception raised by Stop is
                // treated as the end of the loop rather than as a bad request.
                stopped = true;
                listener.Stop();
                // Waits at most one second; the thread is a background thread, so a slow exit does
                // not hold the process open.
                serverThread.Join(1000);
            }
        }

        /// <summary>
        /// Chooses one of three modes from the arguments: fake browser, fake printer, or the full
        /// self-test. The exit code reports the outcome in each mode.
        /// </summary>
        private static int Main(string[] args)
        {
            // 静默依赖探针测试：--headless --print-to-pdf=路径
            if (Array.IndexOf(args, "--headless") >= 0)
            {
                // Substring(15) skips the 15 characters of "--print-to-pdf=". The fake browser
                // writes a minimal PDF there and exits 0, and it exits 2 when no output path was
                // given.
                foreach (string a in args)
                    if (a.StartsWith("--print-to-pdf=", StringComparison.Ordinal))
                    { File.WriteAllText(a.Substring(15), "%PDF-1.4\n%%EOF"); return 0; }
                return 2;
            }
            // 伪 SumatraPDF 打印路径测试：-print-to <打印机名> <文件名>
            if (args.Length > 0 && args[0] == "-print-to")
            {
                // The log path comes from the variable the parent sets before starting the worker.
                // Each call appends exactly one line, which is how Main counts print submissions.
                File.AppendAllText(Environment.GetEnvironmentVariable("SELVAVIO_MOCK_PRINT_LOG"),
                    string.Join(" ", args) + Environment.NewLine);
                // Exits 1 only for job-2.pdf, and Main expects job 2 to end with status UNKNOWN.
                // Every other file reports success.
                return string.Join(" ", args).Contains("job-2.pdf") ? 1 : 0;
            }
            try
            {
                // HttpWebRequest would otherwise send "Expect: 100-continue" and hold back POST
                // bodies waiting for an interim reply. The mock server never sends that reply.
                ServicePointManager.Expect100Continue = false;
                // The using block disposes the server on both success and failure, stopping its
                // thread before Main returns.
                using (MockServer server = new MockServer())
                {
                    string printLog = Path.Combine(AppPaths.Root, "mock-print.log");
                    Directory.CreateDirectory(AppPaths.Root);
                    // Set on this process before any worker starts, so child processes started by
                    // the client inherit it along with the rest of the environment by default.
                    Environment.SetEnvironmentVariable("SELVAVIO_MOCK_PRINT_LOG", printLog);

                    // The server address points at the mock server's loopback port. Both
                    // executable paths point back to this same program, so the client's print and
                    // browser launches re-enter Main in the fake modes above.
                    ClientConfig cfg = new ClientConfig
                    {
                        Server = "http://127.0.0.1:" + server.Port,
                        Token = "local-test-token",
                        SumatraPath = Process.GetCurrentProcess().MainModule.FileName, // 当前进程兼作伪打印 EXE
                        BrowserPath = Process.GetCurrentProcess().MainModule.FileName,
                        DownloadDirectory = Path.Combine(AppPaths.Root, "downloads"),
                        DiskThresholdGb = 0,
                        DownloadDelayMinutes = 0
                    };
                    // "TestPrinter" is the printer name the server's ack check requires, so the
                    // worker must report this profile's name.
                    PrinterProfile profile = new PrinterProfile { Name = "TestPrinter", IsDefault = true };
                    // These three tray values are exactly the strings the heartbeat check looks
                    // for under lowercase keys.
                    profile.Trays.Add(new PaperTray { Slot = "手送", Tray = "Test Bin", Paper = "A4-PLAIN-70" });
                    cfg.Printers.Add(profile);

                    // Job 4 is seeded as a crash during submission, so it should be acked as
                    // UNKNOWN with its printer kept. Job 11 is seeded as a crash before
                    // submission, so it should be acked as FAILED with no printer name.
                    JobLedger before = new JobLedger(cfg.Server, "1");
                    before.Update("4", delegate(JobState state) { state.Phase = "SUBMITTING"; state.PrinterName = "TestPrinter"; });
                    before.Update("11", delegate(JobState state) { state.Phase = "PREPARING"; state.FileName = "before-submit.pdf"; });
                    // 日志回调抛出异常时不得中断领单、回执与补打检查。
                    Action<string> dyingSink = delegate(string line) { throw new InvalidOperationException("模拟日志窗口已关闭"); };
                    // Subscribed to a static event, so it is removed in the finally below;
                    // otherwise it would stay attached for the later phases.
                    ClientLog.Written += dyingSink;

                    using (PrintWorker worker = new PrintWorker(cfg))
                    {
                        // 界面已关闭：订阅者在开始和状态事件中抛出异常，也不得中断领单与回执。
                        worker.JobStarted += delegate(PrintJob job) { throw new InvalidOperationException("模拟界面已关闭"); };
                        worker.StatusChanged += delegate(string message) { throw new InvalidOperationException("模拟状态窗口已关闭"); };
                        try
                        {
                            // The five expected acks are jobs 1, 2 and 3 from polling plus the
                            // seeded jobs 4 and 11. Reaching the 20-second deadline does not fail
                            // by itself; the count check further down does.
                            worker.Start();
                            DateTime deadline = DateTime.UtcNow.AddSeconds(20);
                            while (DateTime.UtcNow < deadline && server.AckCount < 5) Thread.Sleep(100);
                            // The worker is stopped before Reprint so that the call lands on a
                            // detached instance, which must throw InvalidOperationException.
                            worker.Stop();
                            // 断开后到达的本地补打回调必须明确失败，不能误用旧实例的服务与账本。
                            bool staleDetached = false;
                            try { worker.Reprint("1"); }
                            catch (InvalidOperationException) { staleDetached = true; }
                            if (!staleDetached) throw new Exception("已停止的旧客户端不能在异步回调里发起补打。");
                        }
                        finally { ClientLog.Written -= dyingSink; }
                    }

                    // A new ledger over the same server and client id reads what the worker
                    // persisted, not state held inside the worker.
                    JobLedger ledger = new JobLedger(cfg.Server, "1");
                    JobState normal = ledger.Read("1");
                    JobState uncertain = ledger.Read("2");
                    JobState html = ledger.Read("3");
                    // Three print lines are expected, one each for jobs 1, 2 and 3. Job 3 is HTML,
                    // so it is presumably printed after conversion through the fake browser.
                    int printCount = File.Exists(printLog) ? File.ReadAllLines(printLog).Length : 0;
                    if (server.AckCount != 5 || normal == null || normal.Status != "DONE" || normal.Phase != "ACKED"
                        || uncertain == null || uncertain.Status != "UNKNOWN" || uncertain.Phase != "ACKED"
                        || html == null || html.Status != "DONE" || html.Phase != "ACKED" || printCount != 3)
                        throw new Exception("心跳、领单、打印、回执或不确定状态不符合预期。ack=" + server.AckCount + " print=" + printCount);
                    // Jobs 4 and 11 are the seeded crash cases. Their expected ledger results
                    // match the ack fields the server already checked.
                    JobState preAccepted = ledger.Read("4");
                    JobState preCrash = ledger.Read("11");
                    if (normal.PrinterName != "TestPrinter" || uncertain.PrinterName != "TestPrinter" || html.PrinterName != "TestPrinter"
                        || preAccepted == null || preAccepted.Status != "UNKNOWN" || preAccepted.Phase != "ACKED" || preAccepted.PrinterName != "TestPrinter"
                        || preCrash == null || preCrash.Status != "FAILED" || preCrash.Phase != "ACKED" || preCrash.PrinterName != null
                        || !server.AllPrintersRecorded)
                        throw new Exception("实际打印机没有通过正常、失败、崩溃恢复回执保留。");
                    if (!server.AllAuthorized || !server.AllTraysSerialized)
                        throw new Exception("心跳未正确上传令牌或纸盒字段。");

                    // 启动残缺的账本不得影响主列表，也不得用新证据替换原始损坏数据。
                    bool corruptOverwriteRefused = false;
                    // The directory name is recomputed here as the first 24 hex characters of the
                    // SHA-256 of "server|clientId". This lets the test plant damaged files next to
                    // the real ledger entries.
                    string clientDir = Sha(Encoding.UTF8.GetBytes(cfg.Server.TrimEnd('/') + "|1")).Substring(0, 24);
                    // The same server address and client "1" give the same directory as the ledger
                    // above, so the planted files sit next to real entries.
                    string jobStateDir = Path.Combine(AppPaths.Root, "job-state", clientDir);
                    // A valid entry is written through the ledger first, so the Entries check
                    // below proves good records survive next to damaged ones.
                    ledger.Update("15", delegate(JobState state) { state.Phase = "ACKED"; state.Status = "DONE"; });
                    string truncatedPath = Path.Combine(jobStateDir, "14.json");
                    string arrayPath = Path.Combine(jobStateDir, "16.json");
                    // File 14 is cut off partway through its JSON, and file 16 has a wrong type in
                    // its Phase field. Both should be listed as CORRUPT while entry 15 stays
                    // readable.
                    File.WriteAllText(truncatedPath, "{\"Id\":\"14\",\"Phase\":", Encoding.UTF8);
                    File.WriteAllText(arrayPath, "{\"Id\":\"16\",\"Phase\":[],\"Status\":\"DONE\"}", Encoding.UTF8);
                    // A byte snapshot taken before any ledger call lets the test prove the damaged
                    // file is never rewritten.
                    byte[] truncatedBefore = File.ReadAllBytes(truncatedPath);
                    // Single throws when an id is missing or appears twice, so these lookups also
                    // require exactly one entry per id. That exception reaches the outer catch and
                    // gives exit code 1.
                    IList<JobState> entries = ledger.Entries();
                    JobState healthy = entries.Single(e => e.Id == "15");
                    if (healthy.Status != "DONE" || entries.Single(e => e.Id == "14").Phase != "CORRUPT"
                        || entries.Single(e => e.Id == "16").Phase != "CORRUPT" || ledger.Read("14") == null
                        || ledger.Read("14").Phase != "CORRUPT")
                        throw new Exception("损坏账本必须逐条标记，正常记录仍须可读取。");
                    // Updating an entry marked CORRUPT must throw InvalidDataException instead of
                    // replacing the damaged file.
                    try { ledger.Update("14", delegate(JobState state) { state.Phase = "ACKED"; state.Status = "DONE"; }); }
                    catch (InvalidDataException) { corruptOverwriteRefused = true; }
                    if (!corruptOverwriteRefused || !File.ReadAllBytes(truncatedPath).SequenceEqual(truncatedBefore))
                        throw new Exception("损坏账本不能被新状态覆盖，原始证据须保留。");

                    // 领到账本已损坏的任务时，该任务不下载送印，同批正常任务的下载与回执不受影响。
                    server.OfferCorruptBatch();
                    // The second worker uses the same configuration and ledger location. It only
                    // needs one more ack, from job 17, to reach six.
                    using (PrintWorker resilientWorker = new PrintWorker(cfg))
                    {
                        resilientWorker.Start();
                        DateTime deadline = DateTime.UtcNow.AddSeconds(15);
                        while (DateTime.UtcNow < deadline && server.AckCount < 6) Thread.Sleep(100);
                        resilientWorker.Stop();
                    }
                    // Exactly six acks means job 14 was never acked. Any further poll hands out
                    // job 1 again, so the exact count also requires that an already acked job is
                    // not acked twice.
                    if (server.AckCount != 6 || server.CorruptFileWasRequested || ledger.Read("17") == null
                        || ledger.Read("17").Status != "DONE" || !File.ReadAllBytes(truncatedPath).SequenceEqual(truncatedBefore))
                        throw new Exception("损坏任务不能下载送印，后续正常任务仍须完成回执。");

                    // From here on, ServiceApi is called directly without a worker, so each
                    // download scenario runs once against its own route.
                    ServiceApi api = new ServiceApi(cfg);
                    // The poll count is taken before the pool call so the test can show that
                    // previewing the pool does not claim any jobs.
                    int pollsBeforePool = server.PollCount;
                    List<object> pool = Json.Items(api.Pool()).ToList();
                    if (pool.Count != 1 || Json.Text(Json.Get(Json.Object(pool[0]), "id")) != "88" || server.PollCount != pollsBeforePool)
                        throw new Exception("任务池预览不得触发自动领单。");
                    // 损坏 PDF 也必须被拒绝，且拒绝前写入的文件不能进入自动打印目录。
                    bool rejected = false;
                    // Job 5 has no hash or size, so the rejection has to come from the response
                    // itself.
                    try { api.Download(new PrintJob { Id = "5", Type = "DOC" }, cfg.DownloadDirectory); }
                    catch (InvalidDataException) { rejected = true; }
                    if (!rejected || File.Exists(Path.Combine(cfg.DownloadDirectory, "job-5.pdf")))
                        throw new Exception("不匹配的 PDF 响应必须拒绝，且不能留下打印文件。");
                    rejected = false;
                    try { api.Download(new PrintJob { Id = "7", Type = "WAYBILL" }, cfg.DownloadDirectory); }
                    catch (InvalidDataException) { rejected = true; }
                    if (!rejected || File.Exists(Path.Combine(cfg.DownloadDirectory, "job-7.pdf")))
                        throw new Exception("无效 PDF 文件头必须拒绝，且不能留下打印文件。");
                    // 带断点记录的文件必须经 Range 续传，并在落盘前完成 SHA-256 校验。
                    PrintJob versioned = new PrintJob { Id = "6", Type = "DOC", FileSha256 = Sha(PdfBytes), FileSizeBytes = PdfBytes.Length, FileEtag = "\"pdf-v1\"" };
                    // The partial file's name contains the expected hash, so a partial file left
                    // from a different version of the file is never resumed.
                    string partial = Path.Combine(cfg.DownloadDirectory, "job-6.pdf." + versioned.FileSha256 + ".part");
                    // Five bytes already on disk should lead the client to request "bytes=5-",
                    // which sets RangeWasRequested.
                    File.WriteAllBytes(partial, PdfBytes.Take(5).ToArray());
                    // The planted 5 bytes plus the 9-byte 206 tail make 14 bytes. After success
                    // the returned file must equal PdfBytes and the partial must be gone.
                    string downloaded = api.Download(versioned, cfg.DownloadDirectory);
                    if (!server.RangeWasRequested || !File.ReadAllBytes(downloaded).SequenceEqual(PdfBytes) || File.Exists(partial))
                        throw new Exception("带版本的文件未从断点续传或校验后落盘。");
                    // 服务端即使返回 200 也会丢弃旧分片，从第 0 字节安全重建。
                    PrintJob ignored = new PrintJob { Id = "8", Type = "DOC", FileSha256 = Sha(PdfBytes), FileSizeBytes = PdfBytes.Length, FileEtag = "\"pdf-v1\"" };
                    // Route 8 answers a range request with the whole file, so the client must
                    // discard the 5 planted bytes instead of appending 14 more to them.
                    partial = Path.Combine(cfg.DownloadDirectory, "job-8.pdf." + ignored.FileSha256 + ".part");
                    File.WriteAllBytes(partial, PdfBytes.Take(5).ToArray());
                    if (!File.ReadAllBytes(api.Download(ignored, cfg.DownloadDirectory)).SequenceEqual(PdfBytes))
                        throw new Exception("服务端忽略 Range 时没有安全地重新下载整份文件。");
                    // 服务端文件与记录的摘要不符时必须拒绝，不能进入打印目录。
                    PrintJob changedSource = new PrintJob { Id = "9", Type = "DOC", FileSha256 = Sha(PdfBytes), FileSizeBytes = PdfBytes.Length, FileEtag = "\"pdf-v1\"" };
                    rejected = false;
                    try { api.Download(changedSource, cfg.DownloadDirectory); }
                    catch (InvalidDataException) { rejected = true; }
                    if (!rejected || File.Exists(Path.Combine(cfg.DownloadDirectory, "job-9.pdf")))
                        throw new Exception("哈希不符的文件不能进入打印目录。");
                    // 首次下载中断后应保留分片，重试时从断点继续。
                    PrintJob interrupted = new PrintJob { Id = "10", Type = "DOC", FileSha256 = Sha(PdfBytes), FileSizeBytes = PdfBytes.Length, FileEtag = "\"pdf-v1\"" };
                    // No partial file is planted here. The first attempt stores 5 of 14 bytes, and
                    // the retry must ask for "bytes=5-" and receive the remaining 9.
                    string resumed = api.DownloadWithRetry(interrupted, cfg.DownloadDirectory);
                    if (!File.ReadAllBytes(resumed).SequenceEqual(PdfBytes) || !server.InterruptedRangeWasRequested)
                        throw new Exception("下载中断后未保留分片并自动续传。");
                    // 旧接口没有摘要或文件身份；不完整的响应不得成为可打印文件。
                    PrintJob legacy = new PrintJob { Id = "12", Type = "DOC" };
                    rejected = false;
                    try { api.DownloadWithRetry(legacy, cfg.DownloadDirectory); }
                    catch (IOException) { rejected = true; }
                    catch (WebException) { rejected = true; }
                    if (!rejected || File.Exists(Path.Combine(cfg.DownloadDirectory, "job-12.pdf")))
                        throw new Exception("旧接口响应不完整时不得保留可打印文件。");
                    // HTTP 416 常是已完整的旧分片；必须删除后从 0 字节完整重试。
                    PrintJob staleRecord = new PrintJob { Id = "13", Type = "DOC", FileSha256 = Sha(PdfBytes), FileSizeBytes = PdfBytes.Length, FileEtag = "\"pdf-v1\"" };
                    partial = Path.Combine(cfg.DownloadDirectory, "job-13.pdf." + staleRecord.FileSha256 + ".part");
                    File.WriteAllBytes(partial, PdfBytes.Take(5).ToArray());
                    if (!File.ReadAllBytes(api.DownloadWithRetry(staleRecord, cfg.DownloadDirectory)).SequenceEqual(PdfBytes)
                        || !server.InvalidRangeWasRequested || File.Exists(partial))
                        throw new Exception("416 后未丢弃失效分片并重新获取完整文件。");
                    // 同一客户端同一任务的补打请求编号跨实例保持；清除后才更换编号。
                    string firstRequest = ledger.ReprintKey("99");
                    string sameLedger = new JobLedger(cfg.Server, "1").ReprintKey("99");
                    string otherClient = new JobLedger(cfg.Server, "another-client").ReprintKey("99");
                    if (sameLedger != firstRequest || otherClient == firstRequest)
                        throw new Exception("补打幂等记录没有按客户端隔离或不能恢复。");
                    ledger.ClearReprintKey("99");
                    string nextRequest = ledger.ReprintKey("99");
                    if (nextRequest == firstRequest) throw new Exception("成功补打后未更换请求编号。");
                    // 防止旧配置把 Token/PDF 指向任意主机。
                    rejected = false;
                    // The server address has a path, not the root, so validation must throw.
                    try { new ClientConfig { Server = "https://example.com/other", Token = "x" }.Validate(); }
                    catch (InvalidOperationException) { rejected = true; }
                    if (!rejected) throw new Exception("服务端路径没有拒绝。");
                    // 现场纸盒模板；驱动纸盒名只作测试参数。
                    PrinterProfile selvavio = new PrinterProfile { Name = "KONICA MINOLTA 1250", ModelKey = "柯尼卡美能达 1250", IsDefault = true, UtilityTray = "Driver Tray 3" };
                    foreach (string slot in new[] { "3", "4", "5" }) selvavio.Trays.Add(new PaperTray { Slot = slot, Tray = "Driver Tray " + slot, Paper = "A4-PLAIN-70" });
                    // A second configuration with craft routing on. It has one route that maps
                    // paper A4-PLAIN-70, black and white, single sided, no binding to tray 3.
                    ClientConfig library = new ClientConfig
                    {
                        Server = cfg.Server,
                        Token = cfg.Token,
                        SumatraPath = cfg.SumatraPath,
                        DownloadDirectory = cfg.DownloadDirectory,
                        EnableCraftRouting = true
                    };
                    library.Printers.Add(selvavio);
                    library.CraftRoutes.Add(new CraftRoute { PaperCode = "A4-PLAIN-70", PrintMode = "BW", Duplex = "SINGLE", Binding = "NONE", PrinterName = selvavio.Name, TrayName = "Driver Tray 3" });
                    library.Validate();
                    // The job's parameters are nested objects for paper, print mode and binding.
                    // The test expects them to select the single craft route and yield tray 3,
                    // size A4 and BW.
                    PrintJob libraryJob = new PrintJob
                    {
                        Id = "101", Type = "DOC", FileName = "sample.pdf",
                        Parameters = new Dictionary<string, object>
                        {
                            { "paper", new Dictionary<string, object> { { "size", "A4" }, { "type", "PLAIN" }, { "weight", "70g" } } },
                            { "print", new Dictionary<string, object> { { "print_mode", "BW" } } },
                            { "binding", new Dictionary<string, object> { { "binding", "NONE" } } }, { "duplex", "SINGLE" }
                        }
                    };
                    PrintPlan routed = PrintRouting.Choose(library, libraryJob);
                    if (routed.TrayName != "Driver Tray 3" || routed.PaperSize != "A4" || routed.PrintMode != "BW")
                        throw new Exception("1250 纸盒、纸张或黑白模式路由不正确。");
                    // Job 1's downloaded file is submitted through the fake printer, which appends
                    // one line to the log, so the last log line is this command. The empty
                    // delegate ignores progress callbacks.
                    new PrintEngine(library).Submit(libraryJob, normal.File, Path.GetDirectoryName(normal.File), delegate { });
                    string routedCommand = File.ReadAllLines(printLog).Last();
                    if (!routedCommand.Contains("bin=Driver Tray 3") || !routedCommand.Contains("paper=A4") || !routedCommand.Contains("monochrome"))
                        throw new Exception("打印命令没有明确指定驱动纸盒、纸张尺寸及黑白模式。");
                    // Three copies, duplex and pages 1-5 are written into the same parameter
                    // dictionary, so the routed plan from before is reused.
                    libraryJob.Parameters["copies"] = 3;
                    libraryJob.Parameters["duplex"] = "DUPLEX";
                    libraryJob.Parameters["page_selection"] = "1-5";
                    // The result is expected to contain "3x" and "duplex" and to end with ",1-5".
                    string threeCopies = PrintEngine.BuildPrintSettings(libraryJob, routed);
                    if (!threeCopies.Contains("3x") || !threeCopies.Contains("duplex") || !threeCopies.EndsWith(",1-5"))
                        throw new Exception("五页三份双面的打印参数未保留份数、双面与选页。");
                    // The ranges overlap on page 3, so the settings must be rejected.
                    libraryJob.Parameters["page_selection"] = "1-3,3-5";
                    bool overlap = false;
                    try { PrintEngine.BuildPrintSettings(libraryJob, routed); }
                    catch (InvalidOperationException) { overlap = true; }
                    if (!overlap) throw new Exception("重叠页码不能传给打印组件。");
                    // A valid non-contiguous selection must come through in the order given, not
                    // sorted.
                    libraryJob.Parameters["page_selection"] = "3-4,1";
                    if (!PrintEngine.BuildPrintSettings(libraryJob, routed).EndsWith(",3-4,1"))
                        throw new Exception("合法的非连续选页顺序应保留。");
                    // The separator job asks for three duplex copies, yet its settings must come
                    // out as one simplex copy on A4 with no short-edge duplex.
                    PrintJob separatorJob = new PrintJob { Id = "103", Type = "SEPARATOR", OrderNumber = "SAFE103", Parameters = new Dictionary<string, object> { { "copies", 3 }, { "duplex", "DUPLEX" }, { "organization_mode", "SAME_PAGE" } } };
                    string separatorSettings = PrintEngine.BuildPrintSettings(separatorJob, PrintRouting.Choose(library, separatorJob));
                    // 五页三份双面全局设置之外的分隔页仍只能打印一页、使用单面作业设置。
                    if (!separatorSettings.Contains("1x,nocollate,simplex") || !separatorSettings.Contains("paper=A4") || separatorSettings.Contains("duplexshort"))
                        throw new Exception("分隔页必须独立使用一份、单面，不继承正文的份数和双面设置。");
                    // Routing is switched off only for the two checks below and switched back on
                    // straight after, because the validation checks that follow expect it on.
                    library.EnableCraftRouting = false;
                    // With craft routing off, a DOC job gets no tray and falls back to the driver
                    // default, while a waybill still uses UtilityTray.
                    if (PrintRouting.Choose(library, libraryJob).TrayName != null || PrintRouting.Choose(library, new PrintJob { Id = "102", Type = "WAYBILL_HTML" }).TrayName != "Driver Tray 3")
                        throw new Exception("普通文档应使用驱动默认纸盒，面单才使用指定的辅助纸盒。");
                    library.EnableCraftRouting = true;
                    // Validation must still pass after an unknown print mode is set and after a
                    // slot outside the template is set.
                    library.CraftRoutes[0].PrintMode = "LASER"; library.Validate(); selvavio.Trays[0].Slot = "1"; library.Validate();
                    // A second profile with a tray in a manual-feed slot and one in slot 1. It is
                    // validated in a configuration without craft routing.
                    PrinterProfile riso = new PrinterProfile { Name = "RISO ComColor 9050", ModelKey = "理想闪彩 9050" };
                    riso.Trays.Add(new PaperTray { Slot = "手送", Tray = "Standard Tray", Paper = "A4-PLAIN-70" }); riso.Trays.Add(new PaperTray { Slot = "1", Tray = "Feed Tray 1", Paper = "A4-PLAIN-70" });
                    ClientConfig second = new ClientConfig { Server = cfg.Server, Token = cfg.Token, SumatraPath = cfg.SumatraPath, DownloadDirectory = cfg.DownloadDirectory }; second.Printers.Add(riso); second.Validate();
                    // Hint is looked up by model key and must list the site's suggested slots for
                    // each model.
                    if (!DeviceProfiles.Hint("柯尼卡美能达 1250").Contains("3/4/5") || !DeviceProfiles.Hint("理想闪彩 9050").Contains("手送")) throw new Exception("现场纸盒建议没有显示。");
                    // Guess must map each driver name to its model key; any miss fails the run.
                    if (DeviceProfiles.Guess("bizhub PRESS C7000") != "柯尼卡美能达 C7000" || DeviceProfiles.Guess("bizhub C658") != "柯尼卡美能达 C658"
                        || DeviceProfiles.Guess("HP PageWide E77650") != "惠普页宽 77650" || DeviceProfiles.Guess("Xerox J75") != "施乐 J75"
                        || DeviceProfiles.Guess("Canon C5560") != "佳能 C5560")
                        throw new Exception("七机型名称识别不完整。");
                    // These lines are printed only after every check above has passed, so seeing
                    // them means the whole run succeeded.
                    Console.WriteLine("PASS: 提交前崩溃回报 FAILED；提交中崩溃回报 UNKNOWN；界面与日志通知失败不丢失领单。");
                    Console.WriteLine("PASS: PDF 成功、打印结果不确定、HTML 面单三种任务均完成预期回执；令牌与账本正常。");
                    Console.WriteLine("PASS: 错误文件拒绝下载、补打幂等跨重启且按客户端隔离、服务地址限定根域名。");
                    Console.WriteLine("PASS: 七机型与自由纸盒；五页三份双面参数、重叠选页拒印及分隔页设置隔离。");
                    Console.WriteLine("PASS: 只读任务池返回待打印任务，不触发自动领单。");
                    Console.WriteLine("PASS: SHA-256、长度、ETag 与旧接口截断校验；断线续传和 416 回退正确。");
                    Console.WriteLine("PASS: 损坏账本原文件保留且任务未下载送印，后续正常任务仍完成回执。");
                }
                // Exit code 0 means every check passed. Any failed check throws and ends with exit
                // code 1.
                return 0;
            }
            catch (Exception ex)
            {
                // Writing the whole exception sends its type, message and stack trace to standard
                // error, which points to the first check that failed.
                Console.Error.WriteLine(ex);
                return 1;
            }
        }
    }
}
