/*
 * Defines the client's settings (server, tool paths, printers with their trays, and craft routing
 * rules) and checks and stores them on disk. ConfigStore.Load reads JSON from the per-user app
 * folder, decrypts ProtectedToken with Windows DPAPI for the current user into Token, and replaces
 * null lists with empty ones. Save runs Validate first, encrypts Token back into ProtectedToken,
 * then writes a temp file that replaces the live config or is moved into its place. Token carries
 * ScriptIgnore, so the serializer skips it and only the protected form is written. Validate also
 * fills null lists, so it changes the object it checks.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;

namespace Selvavio.PrintClient
{
    public sealed class PrinterProfile
    {
        public string Name { get; set; }
        public string ModelKey { get; set; }
        /// <summary>
        /// Tray used for non-DOC jobs when craft routing does not apply. If it is set, Validate
        /// requires it to equal one configured Tray name, compared case-sensitively.
        /// </summary>
        public string UtilityTray { get; set; }
        /// <summary>
        /// Used as the fallback printer when a job names no printer; if none is marked, the first
        /// printer is used instead.
        /// </summary>
        public bool IsDefault { get; set; }
        public List<PaperTray> Trays { get; set; }
        public List<string> Bindings { get; set; }
        /// <summary>
        /// New profiles start with empty lists, but deserialized JSON can still set them to null;
        /// Validate replaces those nulls later.
        /// </summary>
        public PrinterProfile() { ModelKey = DeviceProfiles.Custom; Trays = new List<PaperTray>(); Bindings = new List<string>(); }
    }

    public sealed class PaperTray
    {
        public string Slot { get; set; }
        /// <summary>
        /// Driver tray name, sent as "bin=&lt;name&gt;" inside comma-separated print settings, so
        /// it must not contain a comma or line break.
        /// </summary>
        public string Tray { get; set; }
        public string Paper { get; set; }
    }

    /// <summary>
    /// Rule matched against a DOC job's parameters by PrintRouting.Choose. A pattern of "*" matches
    /// any value, any other pattern is compared without regard to case, and a null pattern matches
    /// only an empty value.
    /// </summary>
    public sealed class CraftRoute
    {
        /// <summary>
        /// Compared with SIZE-TYPE-WEIGHT built from the job, keeping only the weight's digits; for
        /// example size "a4", type "coated" and weight "120g" give "A4-COATED-120".
        /// </summary>
        public string PaperCode { get; set; }
        public string PrintMode { get; set; }
        public string Duplex { get; set; }
        public string Binding { get; set; }
        public string PrinterName { get; set; }
        public string TrayName { get; set; }
        /// <summary>
        /// Turns into "duplexshort" only when the job is also duplex and landscape.
        /// </summary>
        public bool FlipBack180 { get; set; }
    }

    public sealed class ClientConfig
    {
        public string Server { get; set; }
        /// <summary>
        /// Base64 of a DPAPI blob in CurrentUser scope, which can only be decrypted under the same
        /// Windows account.
        /// </summary>
        public string ProtectedToken { get; set; }
        public string SumatraPath { get; set; }
        public string PdfViewerPath { get; set; }
        public string BrowserPath { get; set; }
        public string DownloadDirectory { get; set; }
        public bool KeepFiles { get; set; }
        public int DownloadDelayMinutes { get; set; }
        public int DiskThresholdGb { get; set; }
        public int LogRetentionDays { get; set; }
        public bool EnableCraftRouting { get; set; }
        public List<PrinterProfile> Printers { get; set; }
        public List<CraftRoute> CraftRoutes { get; set; }
        /// <summary>
        /// Plain token: filled by Load, read by Save and Validate, and never written to JSON.
        /// </summary>
        [ScriptIgnore] public string Token { get; set; }

        /// <summary>
        /// Defaults used when no config file exists yet. Token stays empty, so Validate rejects the
        /// config until a token is entered.
        /// </summary>
        public ClientConfig()
        {
            KeepFiles = true;
            DownloadDelayMinutes = 5;
            DiskThresholdGb = 2;
            LogRetentionDays = 7;
            Printers = new List<PrinterProfile>();
            CraftRoutes = new List<CraftRoute>();
            DownloadDirectory = Path.Combine(AppPaths.Root, "downloads");
        }

        /// <summary>
        /// Throws InvalidOperationException with a user-facing message at the first failed check.
        /// Along the way it also replaces null Trays, Bindings and CraftRoutes with empty lists.
        /// </summary>
        public void Validate()
        {
            Uri server;
            if (!Uri.TryCreate(Server, UriKind.Absolute, out server) || (server.Scheme != Uri.UriSchemeHttps && !(server.Scheme == Uri.UriSchemeHttp && server.IsLoopback)) || !String.IsNullOrEmpty(server.UserInfo) || server.AbsolutePath != "/" || !String.IsNullOrEmpty(server.Query) || !String.IsNullOrEmpty(server.Fragment))
                throw new InvalidOperationException("服务地址须为 HTTPS 根地址；本机测试可使用 localhost HTTP，不能带路径、账号或参数。");
            if (String.IsNullOrWhiteSpace(Token)) throw new InvalidOperationException("接入令牌不能为空。");
            if (String.IsNullOrWhiteSpace(SumatraPath) || !File.Exists(SumatraPath)) throw new InvalidOperationException("请配置存在的 SumatraPDF.exe 路径。");
            if (!String.IsNullOrWhiteSpace(PdfViewerPath) && !File.Exists(PdfViewerPath)) throw new InvalidOperationException("PDF 查看程序路径不存在，请重新选择 WPS PDF 或留空使用系统默认程序。");
            if (String.IsNullOrWhiteSpace(DownloadDirectory)) throw new InvalidOperationException("下载目录不能为空。");
            if (DownloadDelayMinutes < 0 || DownloadDelayMinutes > 60) throw new InvalidOperationException("下载延迟须为 0 到 60 分钟。");
            if (DiskThresholdGb < 0 || DiskThresholdGb > 100) throw new InvalidOperationException("磁盘阈值须为 0 到 100 GB。");
            if (Printers == null || Printers.Count == 0) throw new InvalidOperationException("请至少启用一台打印机。");
            foreach (var p in Printers)
            {
                if (String.IsNullOrWhiteSpace(p.Name)) throw new InvalidOperationException("打印机名称不能为空。");
                if (p.Trays == null) p.Trays = new List<PaperTray>();
                if (p.Bindings == null) p.Bindings = new List<string>();
                // Tray names end up in comma-joined SumatraPDF settings, which is why commas and
                // line breaks are rejected here.
                foreach (var tray in p.Trays)
                    if (String.IsNullOrWhiteSpace(tray.Tray) || String.IsNullOrWhiteSpace(tray.Paper) || tray.Tray.IndexOfAny(new[] { ',', '\r', '\n' }) >= 0) throw new InvalidOperationException(p.Name + " 的纸盒须填写驱动名称和实际纸张，纸盒名不能含逗号或换行。");
                if (!String.IsNullOrWhiteSpace(p.UtilityTray) && !p.Trays.Any(t => t.Tray == p.UtilityTray)) throw new InvalidOperationException(p.Name + " 的分隔页/面单纸盒未在已配置纸盒中。");
            }
            if (CraftRoutes == null) CraftRoutes = new List<CraftRoute>();
            if (EnableCraftRouting && CraftRoutes.Count == 0) throw new InvalidOperationException("已启用工艺路由，但没有配置路由规则。");
            // Every rule is checked even when craft routing is off. Printer and tray names must
            // match exactly, and if several printers share a name, the first one is used.
            foreach (var rule in CraftRoutes)
            {
                var printer = Printers.FirstOrDefault(p => p.Name == rule.PrinterName);
                if (printer == null || !printer.Trays.Any(t => t.Tray == rule.TrayName))
                    throw new InvalidOperationException("工艺路由引用了未启用的打印机或纸盒。");
            }
        }
    }

    public static class AppPaths
    {
        /// <summary>
        /// Per-user, non-roaming base folder that holds config, logs, downloads and the browser
        /// profile.
        /// </summary>
        public static readonly string Root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "RenraLixCSharp");
        public static readonly string Config = Path.Combine(Root, "config.json");
        public static readonly string Logs = Path.Combine(Root, "logs");
    }

    public static class ConfigStore
    {
        /// <summary>
        /// A missing file yields defaults rather than an error. A present file must hold a
        /// decryptable token, or InvalidDataException is thrown.
        /// </summary>
        public static ClientConfig Load()
        {
            if (!File.Exists(AppPaths.Config)) return new ClientConfig();
            var config = Json.Serializer.Deserialize<ClientConfig>(File.ReadAllText(AppPaths.Config, Encoding.UTF8));
            if (config == null) throw new InvalidDataException("配置文件为空。");
            if (String.IsNullOrWhiteSpace(config.ProtectedToken)) throw new InvalidDataException("配置缺少受保护令牌。");
            // Bad base64 and DPAPI failures, such as a blob made under another Windows user, are
            // both wrapped into the same InvalidDataException.
            try
            {
                var bytes = ProtectedData.Unprotect(Convert.FromBase64String(config.ProtectedToken), null, DataProtectionScope.CurrentUser);
                config.Token = Encoding.UTF8.GetString(bytes);
            }
            catch (Exception error) { throw new InvalidDataException("令牌无法解密，请在当前 Windows 用户下重新配置。", error); }
            if (config.Printers == null) config.Printers = new List<PrinterProfile>();
            if (config.CraftRoutes == null) config.CraftRoutes = new List<CraftRoute>();
            return config;
        }

        /// <summary>
        /// Validation runs before anything touches disk, so an invalid config leaves the existing
        /// file unchanged.
        /// </summary>
        public static void Save(ClientConfig config)
        {
            config.Validate();
            Directory.CreateDirectory(AppPaths.Root);
            config.ProtectedToken = Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes(config.Token), null, DataProtectionScope.CurrentUser));
            // Writing to a sibling ".tmp" and then swapping it in keeps a crash during the write
            // from truncating the live config. File.Replace is given no backup name, so no backup
            // is kept.
            var temp = AppPaths.Config + ".tmp";
            File.WriteAllText(temp, Json.Encode(config), Encoding.UTF8);
            if (File.Exists(AppPaths.Config)) File.Replace(temp, AppPaths.Config, null);
            else File.Move(temp, AppPaths.Config);
        }
    }
}
