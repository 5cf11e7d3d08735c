/*
 * Carries a server job to the printer. PrintJob.From parses and checks the raw job, and
 * PrintRouting.Choose picks the printer, tray, paper size and colour mode from the config.
 * PrintEngine.Submit then renders HTML to PDF with headless Edge or Chrome and calls SumatraPDF
 * with settings from BuildPrintSettings. The job type drives the branches: DOC jobs may use craft
 * routing, SEPARATOR jobs get a generated A4 cover page, WAYBILL_HTML files are converted, and
 * other types print the downloaded file as is. Failures surface as exceptions with user-facing
 * messages, and nothing here retries.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace Selvavio.PrintClient
{
    /// <summary>
    /// String fields become "" when missing, because Json.Text maps null to "". Missing or invalid
    /// numbers become 0.
    /// </summary>
    public sealed class PrintJob
    {
        public string Id, Type, OrderNumber, FileName, PrinterId, PrinterName, CustomerName, SortingCode, FileSha256, FileEtag, FileVersion;
        public long FileSizeBytes;
        public int PaidAmountCent;
        public Dictionary<string, object> Parameters;

        /// <summary>
        /// Only the id is strictly checked, since it later forms file names such as
        /// "job-&lt;id&gt;.html". "params" may be a nested object or JSON text.
        /// </summary>
        public static PrintJob From(object raw)
        {
            var item = Json.Object(raw);
            var id = Json.Text(Json.Get(item, "job_id"));
            if (!Regex.IsMatch(id, @"^\d+$")) throw new InvalidDataException("服务端返回的任务编号无效。");
            return new PrintJob
            {
                Id = id,
                Type = Json.Text(Json.Get(item, "job_type")),
                OrderNumber = Json.Text(Json.Get(item, "order_no")),
                FileName = Json.Text(Json.Get(item, "file_name")),
                PrinterId = Json.Text(Json.Get(item, "printer_id")),
                PrinterName = Json.Text(Json.Get(item, "printer_name")),
                CustomerName = Json.Text(Json.Get(item, "customer_name")),
                SortingCode = Json.Text(Json.Get(item, "sorting_code")),
                FileSha256 = Json.Text(Json.Get(item, "file_sha256")),
                FileEtag = Json.Text(Json.Get(item, "file_etag")),
                FileVersion = Json.Text(Json.Get(item, "file_version")),
                FileSizeBytes = LongNumber(Json.Get(item, "file_size_bytes")),
                PaidAmountCent = Json.Number(Json.Get(item, "paid_amount_cent"), 0),
                Parameters = Json.Object(Json.Get(item, "params"))
            };
        }

        /// <summary>
        /// Returns 0 for a missing value, a fraction or any unparseable text, as well as for a
        /// value outside Int64.
        /// </summary>
        private static long LongNumber(object value)
        {
            long parsed;
            return Int64.TryParse(Json.Text(value), NumberStyles.Integer, CultureInfo.InvariantCulture, out parsed) ? parsed : 0;
        }
    }

    public sealed class JobState
    {
        public string Id { get; set; }
        public string OrderNumber { get; set; }
        public string FileName { get; set; }
        public string JobType { get; set; }
        public string Phase { get; set; }
        public string Status { get; set; }
        public string Error { get; set; }
        public string File { get; set; }
        public string PrinterName { get; set; }
        public long CreatedAt { get; set; }
        public long FileDeletedAt { get; set; }
    }

    /// <summary>
    /// A null TrayName adds no bin setting, and an empty PaperSize adds no paper setting unless
    /// ALL_A4 applies. PrintMode is set only on the craft-routing path, so other plans add no
    /// colour flag.
    /// </summary>
    public sealed class PrintPlan
    {
        public PrinterProfile Printer;
        public string TrayName;
        public bool FlipBack180;
        public string PaperSize;
        public string PrintMode;
    }

    public static class PrintRouting
    {
        /// <summary>
        /// Upper-cases the value so the later checks against "DUPLEX" and "LANDSCAPE" ignore case;
        /// a missing key gives "".
        /// </summary>
        private static string Value(Dictionary<string, object> map, string key)
        {
            return Json.Text(Json.Get(map, key)).ToUpperInvariant();
        }

        private static bool Matches(string pattern, string value)
        {
            return pattern == "*" || String.Equals(pattern ?? "", value, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Whether a job is assigned depends on PrinterId, but the printer is looked up by an exact
        /// PrinterName match, and an assigned name that is not configured throws.
        /// </summary>
        public static PrintPlan Choose(ClientConfig config, PrintJob job)
        {
            var assigned = !String.IsNullOrWhiteSpace(job.PrinterId);
            var printer = assigned
                ? config.Printers.FirstOrDefault(p => p.Name == job.PrinterName)
                : null;
            if (assigned && printer == null)
                throw new InvalidOperationException("任务指定的打印机未在本客户端启用。");
            // Direct path: the assigned printer, else the first IsDefault printer, else the first
            // printer. DOC jobs get no tray; other jobs get UtilityTray, or the only tray when
            // exactly one is configured, otherwise no tray (null). SEPARATOR is forced to A4.
            if (!config.EnableCraftRouting || job.Type != "DOC")
            {
                printer = printer
                    ?? config.Printers.FirstOrDefault(p => p.IsDefault)
                    ?? config.Printers.FirstOrDefault();
                if (printer == null) throw new InvalidOperationException("没有可用的打印机。");
                return new PrintPlan
                {
                    Printer = printer,
                    TrayName = job.Type != "DOC"
                        ? (!String.IsNullOrWhiteSpace(printer.UtilityTray)
                            ? printer.UtilityTray
                            : printer.Trays.Count == 1 ? printer.Trays[0].Tray : null)
                        : null,
                    PaperSize = job.Type == "SEPARATOR" ? "A4" : ""
                };
            }
            var paper = Json.Object(Json.Get(job.Parameters, "paper"));
            var print = Json.Object(Json.Get(job.Parameters, "print"));
            var binding = Json.Object(Json.Get(job.Parameters, "binding"));
            var weight = Regex.Replace(Json.Text(Json.Get(paper, "weight")), @"\D", "");
            var paperCode = (Value(paper, "size") + "-" + Value(paper, "type") + "-" + weight).ToUpperInvariant();
            var mode = Value(print, "print_mode");
            var duplex = Value(job.Parameters, "duplex");
            // A missing binding becomes "NONE", so a rule can name that case explicitly instead of
            // relying on an empty pattern.
            var craft = Value(binding, "binding"); if (String.IsNullOrWhiteSpace(craft)) craft = "NONE";
            // The first matching rule in config order wins, so specific rules must come before
            // wildcard ones. For an assigned job, only rules naming that printer are considered.
            var rule = config.CraftRoutes.FirstOrDefault(r =>
                (!assigned || r.PrinterName == printer.Name) &&
                Matches(r.PaperCode, paperCode) &&
                Matches(r.PrintMode, mode) &&
                Matches(r.Duplex, duplex) &&
                Matches(r.Binding, craft));
            if (rule == null) throw new InvalidOperationException("未配置该纸张、颜色、单双面及装订组合的打印路由。");
            printer = printer ?? config.Printers.FirstOrDefault(p => p.Name == rule.PrinterName);
            // Confirms the chosen printer really has the rule's tray, checked by exact name,
            // before that tray is used.
            if (printer == null || printer.Trays == null || !printer.Trays.Any(t => t.Tray == rule.TrayName)) throw new InvalidOperationException("打印路由指定的打印机或纸盒不可用。");
            if (Regex.IsMatch(rule.TrayName, @"[,\r\n]")) throw new InvalidOperationException("纸盒名称不能包含逗号或换行。");
            // The 180° back flip applies only when the rule asks for it and the job is duplex and
            // landscape.
            return new PrintPlan {
                Printer = printer, TrayName = rule.TrayName, PaperSize = Value(paper, "size"), PrintMode = mode,
                FlipBack180 = rule.FlipBack180 && duplex == "DUPLEX" && Value(job.Parameters, "orientation") == "LANDSCAPE"
            };
        }
    }

    /// <summary>
    /// Submit blocks the caller, for up to 60 s of browser conversion plus 120 s of printing.
    /// </summary>
    public sealed class PrintEngine
    {
        private readonly ClientConfig config;
        public PrintEngine(ClientConfig config) { this.config = config; }

        /// <summary>
        /// Wraps text in double quotes for a command line and backslash-escapes any quotes inside
        /// it.
        /// </summary>
        private static string Quote(string text)
        {
            return "\"" + (text ?? "").Replace("\"", "\\\"") + "\"";
        }

        /// <summary>
        /// Runs the tool without a shell or window, in the tool's own folder. On timeout it kills
        /// the process and throws TimeoutException; a non-zero exit code throws IOException.
        /// </summary>
        private static void Run(string executable, string arguments, int timeoutMilliseconds)
        {
            if (!File.Exists(executable)) throw new FileNotFoundException("打印组件不存在。", executable);
            var info = new ProcessStartInfo(executable, arguments) {
                UseShellExecute = false,
                CreateNoWindow = true,
                WorkingDirectory = Path.GetDirectoryName(executable)
            };
            using (var process = Process.Start(info))
            {
                if (process == null) throw new IOException("无法启动打印组件。");
                if (!process.WaitForExit(timeoutMilliseconds))
                {
                    // The process can exit between the wait and the kill; ignoring that error
                    // keeps the timeout as the reported failure.
                    try { process.Kill(); } catch (InvalidOperationException) { }
                    throw new TimeoutException("打印组件超时，请核对设备是否接单。");
                }
                if (process.ExitCode != 0) throw new IOException("打印组件失败，退出码 " + process.ExitCode + "。");
            }
        }

        /// <summary>
        /// Tries the configured browser first, then Edge under Program Files (x86), then Chrome
        /// under Program Files. Returns null if none of these files exists.
        /// </summary>
        private string Browser()
        {
            var candidates = new[] {
                config.BrowserPath,
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), "Microsoft", "Edge", "Application", "msedge.exe"),
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Google", "Chrome", "Application", "chrome.exe")
            };
            return candidates.FirstOrDefault(path => !String.IsNullOrWhiteSpace(path) && File.Exists(path));
        }

        private string HtmlToPdf(string htmlPath)
        {
            var browser = Browser();
            if (browser == null) throw new InvalidOperationException("找不到 Edge 或 Chrome，无法打印 HTML 面单和分隔页。");
            // "job-5.html" becomes "job-5.rendered.pdf" in the same folder.
            var pdfPath = Path.ChangeExtension(htmlPath, ".rendered.pdf");
            // A dedicated user-data folder keeps the headless run apart from the user's normal
            // browser profile.
            var profile = Path.Combine(AppPaths.Root, "browser-profile");
            Directory.CreateDirectory(profile);
            var arguments = "--headless --disable-gpu --no-pdf-header-footer --user-data-dir=" + Quote(profile) +
                " --print-to-pdf=" + Quote(pdfPath) + " " + Quote(new Uri(htmlPath).AbsoluteUri);
            Run(browser, arguments, 60000);
            // A missing or empty PDF counts as failure even when the browser exited with 0.
            if (!File.Exists(pdfPath) || new FileInfo(pdfPath).Length == 0) throw new IOException("HTML 未能转换为 PDF。");
            return pdfPath;
        }

        /// <summary>
        /// HTML-escapes server text before it is placed into the separator page.
        /// </summary>
        private static string Escape(string text)
        {
            return (text ?? "").Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;").Replace("\"", "&quot;").Replace("'", "&#39;");
        }

        /// <summary>
        /// Routing runs first, so a routing error stops the job before any file is rendered.
        /// onSubmitting receives the printer name just before SumatraPDF starts.
        /// </summary>
        public void Submit(PrintJob job, string downloadedFile, string workDirectory, Action<string> onSubmitting)
        {
            var route = PrintRouting.Choose(config, job);
            var fileToPrint = downloadedFile;
            if (job.Type == "SEPARATOR")
            {
                Directory.CreateDirectory(workDirectory);
                var craftText = Json.Text(Json.Get(job.Parameters, "binding_name"));
                var html = "<!doctype html><html lang=zh-CN><meta charset=utf-8><style>@page{size:A4;margin:18mm}body{font-family:sans-serif;color:#111}h1{font-size:25pt}p{font-size:18pt;margin:10mm 0}.code{font-size:30pt;border:2px solid;padding:8mm}</style><h1>订单分隔页</h1><p>订单号："+Escape(job.OrderNumber)+"</p><p class=code>分拣码："+Escape(job.SortingCode)+"</p><p>客户："+Escape(job.CustomerName)+"</p><p>装订："+Escape(craftText)+"</p></html>";
                var htmlPath = Path.Combine(workDirectory, "job-" + job.Id + ".html");
                File.WriteAllText(htmlPath, html, Encoding.UTF8);
                fileToPrint = HtmlToPdf(htmlPath);
            }
            else if (job.Type == "WAYBILL_HTML") fileToPrint = HtmlToPdf(downloadedFile);
            if (String.IsNullOrWhiteSpace(fileToPrint) || !File.Exists(fileToPrint)) throw new FileNotFoundException("打印文件不存在。", fileToPrint);
            var settings = BuildPrintSettings(job, route);
            // SumatraPDF prints silently to the named printer using the given settings string.
            var arguments = "-print-to " + Quote(route.Printer.Name) + " -silent -print-settings " + Quote(settings) + " " + Quote(fileToPrint);
            if (onSubmitting != null) onSubmitting(route.Printer.Name);
            Run(config.SumatraPath, arguments, 120000);
            // Only a generated PDF is ever deleted here, never the downloaded file.
            if (!config.KeepFiles && fileToPrint != downloadedFile && File.Exists(fileToPrint)) File.Delete(fileToPrint);
        }

        /// <summary>
        /// Example: copies "3", duplex "duplex", mode BW, paper A4, tray "Tray 2" and pages "1-3"
        /// give "3x,collate,duplex,fit,ignore-pdf-print-settings,monochrome,paper=A4,bin=Tray
        /// 2,1-3".
        /// </summary>
        internal static string BuildPrintSettings(PrintJob job, PrintPlan route)
        {
            var settings = new List<string>();
            var separator = job.Type == "SEPARATOR";
            // Copies are clamped to 1–999: "0" gives 1, "5000" gives 999, and a missing value
            // gives 1. Separators always print once.
            var copies = separator ? 1 : Math.Max(1, Math.Min(999, Json.Number(Json.Get(job.Parameters, "copies"), 1)));
            settings.Add(copies + "x");
            settings.Add(separator || Json.Text(Json.Get(job.Parameters, "organization_mode")) == "SAME_PAGE" ? "nocollate" : "collate");
            // Duplex only when requested (in any case, as in routing) and not a separator;
            // "duplexshort" supplies the 180° back-side flip.
            settings.Add(!separator && Json.Text(Json.Get(job.Parameters, "duplex")).ToUpperInvariant() == "DUPLEX" ? (route.FlipBack180 ? "duplexshort" : "duplex") : "simplex");
            settings.Add("fit");
            settings.Add("ignore-pdf-print-settings");
            // Modes other than BW, ECO and LASER add no colour flag, leaving the choice to the
            // driver.
            if (route.PrintMode == "BW") settings.Add("monochrome");
            else if (route.PrintMode == "ECO" || route.PrintMode == "LASER") settings.Add("color");
            // Sizes outside this list, including "", add no paper setting, so the driver default
            // applies.
            var media = Json.Text(Json.Get(job.Parameters, "mixed_size_mode")) == "ALL_A4" ? "A4" : route.PaperSize;
            if (Regex.IsMatch(media ?? "", @"^(A2|A3|A4|A5|A6|LETTER|LEGAL|TABLOID|STATEMENT)$", RegexOptions.IgnoreCase)) settings.Add("paper=" + media);
            if (!String.IsNullOrWhiteSpace(route.TrayName)) settings.Add("bin=" + route.TrayName);
            var pages = CheckedPageSelection(Json.Text(Json.Get(job.Parameters, "page_selection")));
            if (pages != null) settings.Add(pages);
            return String.Join(",", settings);
        }

        /// <summary>
        /// Empty input or "ALL" returns null, meaning all pages, and "ODD"/"EVEN" pass through
        /// lower-cased. Anything else must be a comma list of N or N-M with pages from 1 to 100000
        /// and no page repeated: "1-3,5" passes, "1-3,2" throws as a duplicate, and "1, 3" fails
        /// the format check.
        /// </summary>
        private static string CheckedPageSelection(string raw)
        {
            var text = (raw ?? "").Trim().ToUpperInvariant();
            if (text.Length == 0 || text == "ALL") return null;
            if (text == "ODD" || text == "EVEN") return text.ToLowerInvariant();
            if (text.Length > 10000) throw new InvalidOperationException("页码范围过长。");
            // Flags are indexed directly by page number, and index 0 stays unused.
            var seen = new bool[100001];
            foreach (var part in text.Split(','))
            {
                if (!Regex.IsMatch(part, @"^[0-9]+(?:-[0-9]+)?$")) throw new InvalidOperationException("页码范围格式无效。");
                var range = part.Split('-');
                int start, end;
                // TryParse also rejects numbers too large for Int32, such as "99999999999", before
                // the range checks run.
                if (!Int32.TryParse(range[0], out start) || !Int32.TryParse(range[range.Length - 1], out end) || start < 1 || end < start || end > 100000)
                    throw new InvalidOperationException("页码范围超出上限。");
                for (var page = start; page <= end; page++)
                {
                    if (seen[page]) throw new InvalidOperationException("页码范围存在重复，已停止送印。");
                    seen[page] = true;
                }
            }
            return text.ToLowerInvariant();
        }
    }
}
