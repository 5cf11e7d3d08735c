/*
 * Runs the window of a print client. The user edits the connection, program paths, printers, trays
 * and craft routes; ReadConfig turns these into a ClientConfig, ConfigStore saves it, and a new
 * PrintWorker runs with it. The form keeps one worker reference in a volatile field. Status events
 * and search, pool and reprint results run off the UI thread, come back through Ui, and are
 * dropped if that worker has since been replaced. Searches and pool refreshes also carry a
 * revision number, so only the newest answer fills its grid.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Drawing;
using System.Drawing.Printing;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace Selvavio.PrintClient {
    public sealed class MainForm : Form {
        /// <summary>
        /// Used only when the saved print program path is blank and this file exists; otherwise the
        /// field starts empty.
        /// </summary>
        const string DefaultSumatra=@"C:\Program Files\SumatraPDF\SumatraPDF.exe";
        readonly TextBox server=new TextBox(), token=new TextBox(), sumatra=new TextBox(), pdfViewer=new TextBox(), browser=new TextBox(), downloads=new TextBox(), orderNumber=new TextBox(), logs=new TextBox(), currentJob=new TextBox();
        readonly NumericUpDown delay=new NumericUpDown(), disk=new NumericUpDown(), retention=new NumericUpDown();
        readonly CheckBox keepFiles=new CheckBox(), routing=new CheckBox();
        readonly DataGridView printers=new DataGridView(), routes=new DataGridView(), foundJobs=new DataGridView(), recentJobs=new DataGridView();
        readonly DataGridView poolJobs=new DataGridView();
        readonly Label status=new Label(), deviceHint=new Label();
        readonly NotifyIcon tray=new NotifyIcon();
        /// <summary>
        /// One icon, taken from the running executable, is shared by the window and the tray so
        /// both show the same image.
        /// </summary>
        readonly Icon appIcon=Icon.ExtractAssociatedIcon(Application.ExecutablePath);
        ClientConfig config;
        /// <summary>
        /// Read from thread-pool callbacks and from worker events, and replaced on the UI thread.
        /// Callbacks compare their captured worker with this field to tell whether their result is
        /// still current.
        /// </summary>
        volatile PrintWorker worker;
        /// <summary>
        /// Bumped on the UI thread by each Search. A reply is shown only if its captured value
        /// still equals this one. For example, two quick searches get 1 and 2, and a late reply for
        /// 1 is thrown away.
        /// </summary>
        int searchRevision=0;
        int poolRevision=0;
        /// <summary>
        /// Set only by the tray's exit item, so OnFormClosing lets that close through instead of
        /// hiding the window.
        /// </summary>
        bool exiting;

        public MainForm() {
            Text="青禾印务 C# 打印客户端"; Width=1050; Height=750; MinimumSize=new Size(850,600); StartPosition=FormStartPosition.CenterScreen;
            Icon=appIcon;
            // A config that fails to load is replaced by defaults, and the message asks the user
            // to fill in the settings again rather than failing at startup.
            try { config=ConfigStore.Load(); } catch(Exception e) { config=new ClientConfig(); MessageBox.Show(this,e.Message,"配置需重新填写",MessageBoxButtons.OK,MessageBoxIcon.Warning); }
            // BuildUi must run before Populate, because Populate writes into the grids and columns
            // that BuildUi creates.
            BuildUi(); Populate(); ClientLog.Written+=LogLine; FormClosing+=OnFormClosing;
            // Auto-start waits for Shown so the window handle exists; before that, Ui drops every
            // marshalled call, including the worker's first status messages. Without a saved
            // token, nothing starts.
            Shown+=(sender,args)=>{ if(!String.IsNullOrWhiteSpace(config.Token)) TryStart(); };
        }

        /// <summary>
        /// The label sits 5 pixels below the given y so its text lines up with the edit box placed
        /// at the same y.
        /// </summary>
        static Label Caption(string text,int x,int y,int width) { return new Label(){Text=text,Left=x,Top=y+5,Width=width,Height=23}; }
        /// <summary>
        /// Only positions and sizes the existing field control and returns it, so the same instance
        /// can be added to a page inline.
        /// </summary>
        static TextBox Edit(TextBox box,int x,int y,int width) { box.Left=x; box.Top=y; box.Width=width; return box; }

        static Button Button(string text,int x,int y,int width,EventHandler click) { Button b=new Button(){Text=text,Left=x,Top=y,Width=width,Height=29}; b.Click+=click; return b; }

        void BuildUi() {
            TabControl tabs=new TabControl{Dock=DockStyle.Fill};
            TabPage settingsPage=new TabPage("连接与打印机"){AutoScroll=true}, queuePage=new TabPage("待打印任务池"), searchPage=new TabPage("订单查询与补打"), taskPage=new TabPage("本机最近任务"), logPage=new TabPage("运行日志");
            tabs.TabPages.AddRange(new[]{settingsPage,queuePage,searchPage,taskPage,logPage}); Controls.Add(tabs);
            status.Dock=DockStyle.Bottom;
            status.Height=30;
            status.Padding=new Padding(8);
            status.Text="尚未连接";
            Controls.Add(status);

            settingsPage.Controls.Add(Caption("服务地址",14,15,85)); settingsPage.Controls.Add(Edit(server,105,15,570));
            settingsPage.Controls.Add(Caption("接入令牌",14,50,85)); settingsPage.Controls.Add(Edit(token,105,50,570)); token.UseSystemPasswordChar=true;
            settingsPage.Controls.Add(Button("测试连接",690,50,100,TestConnection));
            settingsPage.Controls.Add(Caption("SumatraPDF",14,85,85)); settingsPage.Controls.Add(Edit(sumatra,105,85,570)); settingsPage.Controls.Add(Button("选择",690,85,100,(s,e)=>PickFile(sumatra,"*.exe")));
            settingsPage.Controls.Add(Caption("浏览器",14,120,85)); settingsPage.Controls.Add(Edit(browser,105,120,570)); settingsPage.Controls.Add(Button("选择",690,120,100,(s,e)=>PickFile(browser,"*.exe")));
            settingsPage.Controls.Add(Caption("下载目录",14,155,85)); settingsPage.Controls.Add(Edit(downloads,105,155,570));
            settingsPage.Controls.Add(Button("选择",690,155,100,(s,e)=>PickFolder(downloads)));
            settingsPage.Controls.Add(Caption("认领延迟/分",14,190,95)); delay.SetBounds(110,190,70,25); delay.Maximum=60; settingsPage.Controls.Add(delay);
            settingsPage.Controls.Add(Caption("空闲阈值/GB",200,190,95)); disk.SetBounds(300,190,70,25); disk.Maximum=100; settingsPage.Controls.Add(disk);
            settingsPage.Controls.Add(Caption("日志保留/天",390,190,95)); retention.SetBounds(490,190,70,25); retention.Minimum=1; retention.Maximum=365; settingsPage.Controls.Add(retention);
            keepFiles.Text="服务端允许后自动清理文件"; keepFiles.SetBounds(590,190,220,25); settingsPage.Controls.Add(keepFiles);
            settingsPage.Controls.Add(Caption("纸盒格式：槽位|驱动纸盒名=纸张编码；多个以分号分隔。例：3|Tray 3=A4-PLAIN-70",14,225,850));
            SetupPrinterGrid(); printers.SetBounds(14,255,900,155); settingsPage.Controls.Add(printers);
            settingsPage.Controls.Add(Button("刷新本机打印机",14,415,135,(s,e)=>RefreshPrinters()));
            routing.Text="按工艺匹配打印机及纸盒"; routing.SetBounds(170,415,220,27); settingsPage.Controls.Add(routing);
            settingsPage.Controls.Add(Button("查看驱动纸盒",405,415,135,(s,e)=>ShowDriverTrays()));
            settingsPage.Controls.Add(Caption("工艺规则：* 表示任意；按表中顺序匹配",14,455,600)); SetupRouteGrid(); routes.SetBounds(14,485,900,105); settingsPage.Controls.Add(routes);
            deviceHint.SetBounds(14,600,900,45); settingsPage.Controls.Add(deviceHint);
            settingsPage.Controls.Add(Button("保存并开始接单",14,650,145,SaveAndStart));
            settingsPage.Controls.Add(Button("停止接单",170,650,100,(s,e)=>StopWorker()));
            settingsPage.Controls.Add(Button("打开下载目录",280,650,125,(s,e)=>OpenDirectory(downloads.Text)));
            settingsPage.Controls.Add(Button("打开日志目录",415,650,120,(s,e)=>OpenDirectory(AppPaths.Logs)));
            settingsPage.Controls.Add(Caption("PDF人工查看",14,690,85)); settingsPage.Controls.Add(Edit(pdfViewer,105,690,570));
            settingsPage.Controls.Add(Button("选择WPS",690,690,100,(s,e)=>PickFile(pdfViewer,"*.exe")));
            settingsPage.Controls.Add(Caption("可选 WPS PDF 程序；留空时由 Windows 默认 PDF 程序打开。仅供人工核对和打印。",105,720,780));

            queuePage.Controls.Add(Button("刷新待打印任务",14,16,145,RefreshPool));
            queuePage.Controls.Add(Caption("这里只显示当前客户端可领取的前 100 条任务；查看不会领取或打印。",175,19,700));
            poolJobs.SetBounds(14,56,900,540); poolJobs.ReadOnly=true; poolJobs.AllowUserToAddRows=false; poolJobs.SelectionMode=DataGridViewSelectionMode.FullRowSelect; poolJobs.AutoSizeColumnsMode=DataGridViewAutoSizeColumnsMode.Fill;
            poolJobs.Columns.Add("id","任务编号"); poolJobs.Columns.Add("order","订单号"); poolJobs.Columns.Add("file","文件"); poolJobs.Columns.Add("kind","类型"); poolJobs.Columns.Add("paper","纸型"); poolJobs.Columns.Add("mode","印法"); poolJobs.Columns.Add("duplex","单双面"); poolJobs.Columns.Add("printer","指定打印机"); poolJobs.Columns.Add("created","创建时间");
            queuePage.Controls.Add(poolJobs);

            searchPage.Controls.Add(Caption("订单号",14,16,65)); searchPage.Controls.Add(Edit(orderNumber,85,16,280)); searchPage.Controls.Add(Button("查询",380,16,90,Search));
            searchPage.Controls.Add(Button("核对后补打选中任务",480,16,170,Reprint)); currentJob.Multiline=true; currentJob.ReadOnly=true; currentJob.SetBounds(14,55,900,55); searchPage.Controls.Add(currentJob);
            foundJobs.SetBounds(14,125,900,455); foundJobs.ReadOnly=true; foundJobs.AllowUserToAddRows=false; foundJobs.SelectionMode=DataGridViewSelectionMode.FullRowSelect; foundJobs.AutoSizeColumnsMode=DataGridViewAutoSizeColumnsMode.Fill;
            foundJobs.Columns.Add("id","任务编号"); foundJobs.Columns.Add("kind","类型"); foundJobs.Columns.Add("file","文件"); foundJobs.Columns.Add("state","状态"); foundJobs.Columns.Add("error","错误"); searchPage.Controls.Add(foundJobs);

            taskPage.Controls.Add(Button("刷新本机任务",14,16,135,(s,e)=>RefreshRecent()));
            taskPage.Controls.Add(Button("打开选中PDF（人工）",165,16,170,(s,e)=>OpenSelectedPdf()));
            taskPage.Controls.Add(Caption("打开文件不改变任务状态；人工打印前请核对是否已经出纸。",350,18,600));
            recentJobs.SetBounds(14,56,900,540); recentJobs.ReadOnly=true; recentJobs.AllowUserToAddRows=false; recentJobs.SelectionMode=DataGridViewSelectionMode.FullRowSelect; recentJobs.AutoSizeColumnsMode=DataGridViewAutoSizeColumnsMode.Fill;
            recentJobs.Columns.Add("id","任务编号"); recentJobs.Columns.Add("order","订单号"); recentJobs.Columns.Add("file","文件"); recentJobs.Columns.Add("state","状态"); recentJobs.Columns.Add("printer","打印机");
            taskPage.Controls.Add(recentJobs);
            // Opening the recent-jobs or pool tab refreshes it at once. With no worker running,
            // the pool refresh shows its "start first" message on every switch to that tab.
            tabs.SelectedIndexChanged+=(s,e)=>{ if(tabs.SelectedTab==taskPage) RefreshRecent(); if(tabs.SelectedTab==queuePage) RefreshPool(s,e); };

            logs.Multiline=true; logs.ScrollBars=ScrollBars.Vertical; logs.ReadOnly=true; logs.Dock=DockStyle.Fill; logPage.Controls.Add(logs);
            tray.Icon=appIcon;
            tray.Text="青禾印务打印客户端";
            tray.Visible=true;
            ContextMenuStrip menu=new ContextMenuStrip();
            menu.Items.Add("打开",null,(s,e)=>{Show();WindowState=FormWindowState.Normal;Activate();});
            // Setting exiting before Close is what lets OnFormClosing stop the worker and end the
            // program instead of hiding the window.
            menu.Items.Add("退出",null,(s,e)=>{exiting=true;Close();});
            tray.ContextMenuStrip=menu;
            // Double-clicking the tray icon restores a hidden or minimised window, the same as the
            // menu's open item.
            tray.DoubleClick+=(s,e)=>{Show();WindowState=FormWindowState.Normal;Activate();};
        }

        /// <summary>
        /// Column order matters: ReadConfig reads enabled, name, default, trays and bindings by
        /// index 0 to 4, and reads model and utilityTray by name.
        /// </summary>
        void SetupPrinterGrid() {
            printers.AllowUserToAddRows=false; printers.RowHeadersVisible=false;
            printers.Columns.Add(new DataGridViewCheckBoxColumn{Name="enabled",HeaderText="启用",Width=50});
            printers.Columns.Add(new DataGridViewTextBoxColumn{Name="name",HeaderText="系统打印机",ReadOnly=true,Width=240});
            printers.Columns.Add(new DataGridViewCheckBoxColumn{Name="default",HeaderText="默认",Width=50});
            printers.Columns.Add(new DataGridViewTextBoxColumn{Name="trays",HeaderText="槽位|驱动纸盒名=纸张",Width=290});
            printers.Columns.Add(new DataGridViewTextBoxColumn{Name="bindings",HeaderText="装订方式（逗号分隔）",Width=180});
            DataGridViewComboBoxColumn model=new DataGridViewComboBoxColumn{Name="model",HeaderText="机型档案",Width=160};
            // The combo accepts only DeviceProfiles.Names, so RefreshPrinters maps any other
            // stored model key to Custom before adding a row.
            model.Items.AddRange(DeviceProfiles.Names); printers.Columns.Add(model);
            printers.Columns.Add(new DataGridViewTextBoxColumn{Name="utilityTray",HeaderText="分隔/面单纸盒（驱动名）",Width=200});
            printers.SelectionChanged+=(s,e)=>UpdateDeviceHint();
            printers.CellValueChanged+=(s,e)=>UpdateDeviceHint();
            // Checkbox and combo edits normally commit only when the cell loses focus. Committing
            // while the cell is dirty raises CellValueChanged at once, so the device hint follows
            // each click.
            printers.CurrentCellDirtyStateChanged+=(s,e)=>{ if(printers.IsCurrentCellDirty) printers.CommitEdit(DataGridViewDataErrorContexts.Commit); };
        }
        /// <summary>
        /// Six text columns at indexes 0 to 5, then the flip checkbox at index 6, in the layout
        /// that ReadConfig reads and Populate writes back.
        /// </summary>
        void SetupRouteGrid() { routes.AllowUserToAddRows=true; routes.RowHeadersVisible=false; foreach(string c in new[]{"纸张代码","颜色模式","单双面","装订","打印机","纸盒"}) routes.Columns.Add(c,c); routes.Columns.Add(new DataGridViewCheckBoxColumn{HeaderText="横版短边纠偏"}); }

        void Populate() {
            // The token is shown as saved. The token box masks it, and ReadConfig trims it on the
            // way back.
            server.Text=String.IsNullOrWhiteSpace(config.Server)?"https://api.printservice.example":config.Server; token.Text=config.Token;
            sumatra.Text=!String.IsNullOrWhiteSpace(config.SumatraPath)?config.SumatraPath:File.Exists(DefaultSumatra)?DefaultSumatra:"";
            pdfViewer.Text=config.PdfViewerPath; browser.Text=config.BrowserPath;
            // NumericUpDown throws if Value falls outside Minimum or Maximum, so saved numbers are
            // clamped first. For example, a saved delay of 90 shows as 60, and a retention of 0
            // shows as 1.
            downloads.Text=config.DownloadDirectory; delay.Value=Math.Max(delay.Minimum,Math.Min(delay.Maximum,config.DownloadDelayMinutes)); disk.Value=Math.Max(disk.Minimum,Math.Min(disk.Maximum,config.DiskThresholdGb));
            // The checkbox means the opposite of KeepFiles: checked means files need not be kept.
            // ReadConfig inverts it back, so the two stay consistent.
            retention.Value=Math.Max(retention.Minimum,Math.Min(retention.Maximum,config.LogRetentionDays)); keepFiles.Checked=!config.KeepFiles; routing.Checked=config.EnableCraftRouting;
            // Route rows are added in their saved order, and ReadConfig reads them back top to
            // bottom, so the order of CraftRoutes is kept across saves.
            RefreshPrinters(); foreach(CraftRoute r in config.CraftRoutes) routes.Rows.Add(r.PaperCode,r.PrintMode,r.Duplex,r.Binding,r.PrinterName,r.TrayName,r.FlipBack180);
        }

        /// <summary>
        /// Rebuilds the grid from the printers Windows reports, merging in saved profiles by exact
        /// name. A saved profile whose printer is no longer installed gets no row, so the next
        /// ReadConfig will not write it back.
        /// </summary>
        void RefreshPrinters() {
            Dictionary<string,PrinterProfile> saved=new Dictionary<string,PrinterProfile>();
            foreach(PrinterProfile p in config.Printers) saved[p.Name]=p;
            // A fresh PrinterSettings names the system default printer. It is used to pre-tick
            // Default only for printers that have no saved profile.
            printers.Rows.Clear(); string defaultName=new PrinterSettings().PrinterName;
            foreach(string name in PrinterSettings.InstalledPrinters) {
                PrinterProfile p; saved.TryGetValue(name,out p);
                // Trays are written back in the same "slot|tray=paper" form that ReadConfig
                // parses, with the "slot|" part left out when the slot is blank.
                string trays=p==null?"":String.Join(";",p.Trays.Select(t=>(String.IsNullOrWhiteSpace(t.Slot)?"":t.Slot+"|")+t.Tray+"="+t.Paper));
                string bindings=p==null?"":String.Join(",",p.Bindings);
                // Unsaved printers get a guessed model from their name; saved ones with an empty
                // key show as Custom.
                string selectedModel=p==null?DeviceProfiles.Guess(name):String.IsNullOrWhiteSpace(p.ModelKey)?DeviceProfiles.Custom:p.ModelKey;
                if (!DeviceProfiles.Names.Contains(selectedModel)) selectedModel=DeviceProfiles.Custom;
                // Enabled is ticked exactly when a saved profile exists. ReadConfig saves only
                // ticked rows, so unticking a printer removes its profile on the next save.
                printers.Rows.Add(p!=null,name,p!=null?p.IsDefault:name==defaultName,trays,bindings,selectedModel,p==null?"":p.UtilityTray);
            }
            UpdateDeviceHint();
        }

        void UpdateDeviceHint() {
            // With no current row, or before a model is chosen, the hint is built for Custom or
            // for the cell's text as given.
            DataGridViewRow row=printers.CurrentRow; string model=row==null?DeviceProfiles.Custom:Convert.ToString(row.Cells["model"].Value);
            deviceHint.Text=DeviceProfiles.Hint(model)+" 建议仅供参考；实际纸盒和打印方式均可自由选择，出纸前请试印核对。";
        }

        /// <summary>
        /// Shows two views of the selected printer's paper sources: the Windows driver list with
        /// raw kind numbers, and the print program's own printer listing, so tray names can be
        /// copied exactly.
        /// </summary>
        void ShowDriverTrays() {
            DataGridViewRow row=printers.CurrentRow; if(row==null)return; string name=Convert.ToString(row.Cells["name"].Value);
            try {
                PrinterSettings ps=new PrinterSettings{PrinterName=name}; if(!ps.IsValid) throw new InvalidOperationException("当前打印机驱动无效或不可用。");
                string driver=String.Join(Environment.NewLine,ps.PaperSources.Cast<PaperSource>().Select(s=>s.SourceName+"（驱动编号 "+s.RawKind+"）"));
                string sumatraResult="";
                if(File.Exists(sumatra.Text.Trim())) {
                    // Output is redirected and no window is created, so the listing can be
                    // captured and shown in the dialog instead of a console.
                    ProcessStartInfo info=new ProcessStartInfo(sumatra.Text.Trim(),"-list-printers -silent"){UseShellExecute=false,CreateNoWindow=true,RedirectStandardOutput=true,RedirectStandardError=true};
                    using(Process p=Process.Start(info)) {
                        if(p==null) throw new IOException("无法运行 SumatraPDF 纸盒查询。");
                        // Both streams are read asynchronously before waiting. If the process
                        // filled one pipe while nothing was reading it, it could block and never
                        // exit.
                        Task<string> output=p.StandardOutput.ReadToEndAsync(),error=p.StandardError.ReadToEndAsync();
                        // After 15 seconds the process is killed and the whole lookup fails with a
                        // timeout message. After a normal exit, both reads are awaited so their
                        // text is complete.
                        if(!p.WaitForExit(15000)){p.Kill();throw new TimeoutException("SumatraPDF 纸盒查询超时。");}Task.WaitAll(output,error);
                        // Standard output is preferred; the error text is shown only when the
                        // output is blank.
                        sumatraResult=Environment.NewLine+"SumatraPDF -list-printers："+Environment.NewLine+(String.IsNullOrWhiteSpace(output.Result)?error.Result:output.Result);
                    }
                } else sumatraResult=Environment.NewLine+"填写 SumatraPDF 路径后可在此核对实际 bin 名称。";
                using(Form f=new Form{Text=name+" · 驱动纸盒",Width=900,Height=620,StartPosition=FormStartPosition.CenterParent}) {
                    f.Controls.Add(new TextBox{Multiline=true,ReadOnly=true,ScrollBars=ScrollBars.Both,WordWrap=false,Dock=DockStyle.Fill,Text="Windows 驱动报告的纸盒："+Environment.NewLine+driver+Environment.NewLine+sumatraResult});
                    f.ShowDialog(this);
                }
            } catch(Exception ex) { MessageBox.Show(this,ex.Message,"读取纸盒失败"); }
        }

        /// <summary>
        /// Builds a new config from the controls without touching the current one, so a parse error
        /// leaves the running settings unchanged. EndEdit first pushes any cell still being edited
        /// into its value.
        /// </summary>
        ClientConfig ReadConfig() {
            printers.EndEdit(); routes.EndEdit();
            ClientConfig c=new ClientConfig{Server=server.Text.Trim(),Token=token.Text.Trim(),SumatraPath=sumatra.Text.Trim(),PdfViewerPath=pdfViewer.Text.Trim(),BrowserPath=browser.Text.Trim(),DownloadDirectory=downloads.Text.Trim(),DownloadDelayMinutes=(int)delay.Value,DiskThresholdGb=(int)disk.Value,LogRetentionDays=(int)retention.Value,KeepFiles=!keepFiles.Checked,EnableCraftRouting=routing.Checked};
            // Only rows with Enabled ticked become profiles; a null checkbox value counts as
            // unticked.
            foreach(DataGridViewRow row in printers.Rows) if(Convert.ToBoolean(row.Cells[0].Value??false)) {
                PrinterProfile p=new PrinterProfile{Name=Convert.ToString(row.Cells[1].Value),IsDefault=Convert.ToBoolean(row.Cells[2].Value??false),ModelKey=Convert.ToString(row.Cells["model"].Value??DeviceProfiles.Custom),UtilityTray=Convert.ToString(row.Cells["utilityTray"].Value??"").Trim()};
                // Empty pieces between semicolons are skipped, so "a=A4;;" gives one tray.
                foreach(string raw in Convert.ToString(row.Cells[3].Value??"").Split(new[]{';'},StringSplitOptions.RemoveEmptyEntries)) {
                    // Splitting into at most two parts keeps any later '=' inside the paper code.
                    // Any piece without a non-blank name and code fails the whole save.
                    string[] kv=raw.Split(new[]{'='},2); if(kv.Length!=2||String.IsNullOrWhiteSpace(kv[0])||String.IsNullOrWhiteSpace(kv[1])) throw new InvalidOperationException("纸盒格式应为 槽位|驱动纸盒名=纸张编码，多个以分号分隔。");
                    // Text before the first '|' is the slot and the rest is the driver tray name.
                    // For example, "3|Tray 3=a4-plain-70" gives slot "3", tray "Tray 3" and paper
                    // "A4-PLAIN-70"; "Tray 1=A4" gives an empty slot.
                    int slot=kv[0].IndexOf('|'); p.Trays.Add(new PaperTray{Slot=slot<0?"":kv[0].Substring(0,slot).Trim(),Tray=(slot<0?kv[0]:kv[0].Substring(slot+1)).Trim(),Paper=kv[1].Trim().ToUpperInvariant()});
                }
                p.Bindings.AddRange(Convert.ToString(row.Cells[4].Value??"").Split(new[]{','},StringSplitOptions.RemoveEmptyEntries).Select(x=>x.Trim())); c.Printers.Add(p);
            }
            // The blank row for adding entries is skipped, as is any row whose six text cells are
            // all empty; a ticked flip box alone does not keep a row.
            foreach(DataGridViewRow row in routes.Rows) { if(row.IsNewRow)continue; string[] values=Enumerable.Range(0,6).Select(i=>Convert.ToString(row.Cells[i].Value??"").Trim()).ToArray(); if(values.All(String.IsNullOrEmpty))continue; c.CraftRoutes.Add(new CraftRoute{PaperCode=values[0],PrintMode=values[1],Duplex=values[2],Binding=values[3],PrinterName=values[4],TrayName=values[5],FlipBack180=Convert.ToBoolean(row.Cells[6].Value??false)}); }
            return c;
        }

        void TryStart() {
            try {
                // The field is set before the handlers are attached, so their ReferenceEquals
                // checks match from the first event. Events from a replaced worker are then
                // ignored.
                PrintWorker next=new PrintWorker(config); worker=next;
                next.StatusChanged+=message=>Ui(()=>{ if(ReferenceEquals(worker,next))ApplyStatus(message); });
                next.JobStarted+=job=>Ui(()=>{ if(ReferenceEquals(worker,next))currentJob.Text="订单 "+job.OrderNumber+" / "+job.FileName+Environment.NewLine+"客户 "+job.CustomerName+"　分拣码 "+job.SortingCode; });
                // If Start throws, the catch clears the field so later buttons see no worker.
                next.Start(); SetStatus("正在连接");
            } catch(Exception e) { worker=null; MessageBox.Show(this,e.Message,"无法开始接单",MessageBoxButtons.OK,MessageBoxIcon.Error); }
        }

        /// <summary>
        /// Runs on the UI thread and reads the worker's local job list directly. Each row keeps its
        /// JobState in Tag for OpenSelectedPdf.
        /// </summary>
        void RefreshRecent() {
            recentJobs.Rows.Clear();
            if(worker==null)return;
            try {
                // A CORRUPT phase overrides any status. Otherwise known statuses map to wording
                // that warns against blind reprinting, and anything else shows the raw status, or
                // the phase when the status is null. The job's error goes into the state cell's
                // tooltip.
                foreach(JobState job in worker.RecentJobs()) { string state=job.Phase=="CORRUPT"?"账本损坏，需人工核对":job.Status=="DONE"?"打印组件返回成功，待核对出纸":job.Status=="UNKNOWN"?"出纸结果待核实，勿直接重印":job.Status=="FAILED"?"提交失败":job.Status??job.Phase; int row=recentJobs.Rows.Add(job.Id,job.OrderNumber,job.FileName,state,job.PrinterName); if(!String.IsNullOrWhiteSpace(job.Error))recentJobs.Rows[row].Cells["state"].ToolTipText=job.Error; recentJobs.Rows[row].Tag=job; }
            } catch(Exception e) { MessageBox.Show(this,e.Message,"读取本机任务失败"); }
        }

        /// <summary>
        /// Opens a kept PDF for manual checking only; the job's state is left as it is.
        /// </summary>
        void OpenSelectedPdf() {
            if(recentJobs.SelectedRows.Count==0)return;
            JobState job=recentJobs.SelectedRows[0].Tag as JobState;
            try {
                if(job==null || String.IsNullOrWhiteSpace(job.File) || job.FileDeletedAt!=0) throw new FileNotFoundException("此任务没有保留可供人工查看的 PDF 文件。");
                // A separator is appended so the prefix check compares whole folder names. For
                // example, a file under a folder named "pdf2" does not pass for a download folder
                // named "pdf".
                string expectedFolder=Path.GetFullPath(config.DownloadDirectory).TrimEnd(Path.DirectorySeparatorChar,Path.AltDirectorySeparatorChar)+Path.DirectorySeparatorChar;
                // The full path is resolved first, so ".." segments cannot lead outside the
                // download folder. Only files with the .pdf extension are allowed.
                string path=Path.GetFullPath(job.File); if(!path.StartsWith(expectedFolder,StringComparison.OrdinalIgnoreCase) || !String.Equals(Path.GetExtension(path),".pdf",StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException("任务文件不在本机 PDF 下载目录内，不能打开。");
                if(!File.Exists(path)) throw new FileNotFoundException("PDF 已被清理或移动。",path);
                string viewer=pdfViewer.Text.Trim(); if(!String.IsNullOrWhiteSpace(viewer) && !File.Exists(viewer)) throw new FileNotFoundException("PDF 查看程序不存在，请重新选择 WPS PDF。",viewer);
                // With no viewer set, the PDF path itself is started through the shell, which
                // opens it with the system's default PDF program. Otherwise the path is passed to
                // the viewer as one quoted argument.
                ProcessStartInfo info=String.IsNullOrWhiteSpace(viewer)?new ProcessStartInfo(path):new ProcessStartInfo(viewer,"\""+path.Replace("\"","\\\"")+"\"");
                info.UseShellExecute=true;
                if(Process.Start(info)==null) throw new IOException("无法打开 PDF 查看程序。");
                ClientLog.Write("INFO","人工打开任务 "+job.Id+" 的 PDF；自动打印状态未更改。");
            } catch(Exception e) { MessageBox.Show(this,e.Message,"无法打开 PDF",MessageBoxButtons.OK,MessageBoxIcon.Warning); }
        }

        /// <summary>
        /// Order matters. Parse and validate first. Refuse while the running worker is busy or
        /// still has receipts to send, then stop it. Save only after it has stopped, then start a
        /// worker with the new config. Any failure shows the message and skips the remaining steps.
        /// </summary>
        void SaveAndStart(object sender,EventArgs args) {
            try { ClientConfig next=ReadConfig(); next.Validate(); if(worker!=null) { if(worker.IsBusy||worker.HasPendingReceipts) throw new InvalidOperationException("仍有任务或回执待处理，请稍后再保存设置。"); worker.Stop(); worker=null; } ConfigStore.Save(next); config=next; TryStart(); }
            catch(Exception e) { MessageBox.Show(this,e.Message,"设置未保存",MessageBoxButtons.OK,MessageBoxIcon.Error); }
        }
        /// <summary>
        /// The status reads stopped even if no worker was running. If Stop throws, the field keeps
        /// the old worker.
        /// </summary>
        void StopWorker() { try { if(worker!=null) { worker.Stop(); worker=null; } SetStatus("已停止"); } catch(Exception e) { MessageBox.Show(this,e.Message,"停止失败",MessageBoxButtons.OK,MessageBoxIcon.Warning); } }
        void TestConnection(object sender,EventArgs args) {
            // The text is read here on the UI thread, because the pool thread must not touch
            // controls.
            string serverText=server.Text.Trim(), tokenText=token.Text.Trim();
            // Uses a throwaway config with only server and token, and sends a heartbeat with no
            // printers. The running worker and saved settings are unaffected.
            ThreadPool.QueueUserWorkItem(state=>{ try { ClientConfig c=new ClientConfig{Server=serverText,Token=tokenText}; string id=new ServiceApi(c).Heartbeat(new PrinterProfile[0]); Ui(()=>MessageBox.Show(this,"连接成功，客户端编号 "+id,"连接测试")); } catch(Exception e){ Ui(()=>MessageBox.Show(this,e.Message,"连接失败",MessageBoxButtons.OK,MessageBoxIcon.Error)); } });
        }
        void Search(object sender,EventArgs args) {
            if(worker==null){MessageBox.Show(this,"请先保存并启动客户端。");return;}
            // The worker, revision and order number are captured now, so a later worker swap or a
            // newer search can be detected when the reply arrives.
            PrintWorker current=worker; int revision=++searchRevision; string number=orderNumber.Text.Trim();
            // The reply fills the grid only if the same worker is running and no newer search has
            // started; errors are shown under the same check.
            ThreadPool.QueueUserWorkItem(state=>{ try { object result=current.Search(number); Ui(()=>{ if(!ReferenceEquals(worker,current)||revision!=searchRevision) return; foundJobs.Rows.Clear(); foreach(object item in Json.Items(result)) { Dictionary<string,object> row=Json.Object(item); foundJobs.Rows.Add(Json.Text(Json.Get(row,"id")),Json.Text(Json.Get(row,"job_type")),Json.Text(Json.Get(row,"file_name")),Json.Text(Json.Get(row,"job_status")),Json.Text(Json.Get(row,"error_message"))); } }); } catch(Exception e){ Ui(()=>{ if(ReferenceEquals(worker,current)&&revision==searchRevision)MessageBox.Show(this,e.Message,"查询失败",MessageBoxButtons.OK,MessageBoxIcon.Warning); }); } });
        }
        void RefreshPool(object sender,EventArgs args) {
            if(worker==null){MessageBox.Show(this,"请先保存并启动客户端。");return;}
            // Works like Search, with its own counter, so a pool refresh and an order search never
            // cancel each other.
            PrintWorker current=worker; int revision=++poolRevision;
            ThreadPool.QueueUserWorkItem(state=>{
                try {
                    object result=current.Pool();
                    Ui(()=>{
                        if(!ReferenceEquals(worker,current)||revision!=poolRevision)return;
                        poolJobs.Rows.Clear();
                        foreach(object item in Json.Items(result)) {
                            Dictionary<string,object> row=Json.Object(item);
                            poolJobs.Rows.Add(Json.Text(Json.Get(row,"id")),Json.Text(Json.Get(row,"order_no")),Json.Text(Json.Get(row,"file_name")),Json.Text(Json.Get(row,"job_type")),Json.Text(Json.Get(row,"paper_size")),Json.Text(Json.Get(row,"print_mode")),Json.Text(Json.Get(row,"duplex")),Json.Text(Json.Get(row,"printer_name")),Json.Text(Json.Get(row,"created_at")));
                        }
                    });
                } catch(Exception e){ Ui(()=>{ if(ReferenceEquals(worker,current)&&revision==poolRevision)MessageBox.Show(this,e.Message,"任务池读取失败",MessageBoxButtons.OK,MessageBoxIcon.Warning); }); }
            });
        }
        /// <summary>
        /// Queues a reprint of the selected search result after a manual check. Only rows with type
        /// DOC and state DONE or FAILED qualify, as read from the grid cells.
        /// </summary>
        void Reprint(object sender,EventArgs args) {
            if(worker==null||foundJobs.SelectedRows.Count==0)return;
            PrintWorker current=worker; DataGridViewRow row=foundJobs.SelectedRows[0]; string id=Convert.ToString(row.Cells[0].Value);
            if(Convert.ToString(row.Cells[1].Value)!="DOC" || !new[]{"DONE","FAILED"}.Contains(Convert.ToString(row.Cells[3].Value))) { MessageBox.Show(this,"仅能补打已完成或失败的文档任务，请先核对实际出纸结果。"); return; }
            DialogResult confirmed=MessageBox.Show(this,"请先核对实际出纸结果。确认将任务 "+id+" 重新排队？","人工补打",MessageBoxButtons.YesNo,MessageBoxIcon.Warning);
            if(confirmed!=DialogResult.Yes)return;
            // The worker is checked again on the pool thread, so a worker stopped or replaced
            // after confirmation does not receive the request.
            ThreadPool.QueueUserWorkItem(state=>{ try { if(!ReferenceEquals(worker,current))return; current.Reprint(id); Ui(()=>{if(ReferenceEquals(worker,current))MessageBox.Show(this,"补打任务已排队。","完成");}); } catch(Exception e){ Ui(()=>{ if(ReferenceEquals(worker,current))MessageBox.Show(this,e.Message,"补打失败",MessageBoxButtons.OK,MessageBoxIcon.Error); }); } });
        }
        /// <summary>
        /// Posts the action to the UI thread without waiting. Calls made before the handle exists
        /// or after disposal are dropped, which keeps worker threads from failing during startup or
        /// shutdown.
        /// </summary>
        void Ui(Action action) { if(IsDisposed||!IsHandleCreated) return; BeginInvoke(action); }
        void SetStatus(string message) { Ui(()=>ApplyStatus(message)); }
        /// <summary>
        /// NotifyIcon rejects text longer than 63 characters, so the tray copy is cut to that
        /// length while the status bar shows the full message.
        /// </summary>
        void ApplyStatus(string message) { status.Text=message; string text="青禾打印客户端 · "+message; tray.Text=text.Substring(0,Math.Min(63,text.Length)); }
        /// <summary>
        /// Once the log box passes 150000 characters, only the last 100000 are kept. The next trim
        /// therefore comes about 50000 characters later, not on every line.
        /// </summary>
        void LogLine(string line) { Ui(()=>{ logs.AppendText(line+Environment.NewLine); if(logs.TextLength>150000) logs.Text=logs.Text.Substring(logs.TextLength-100000); }); }
        void PickFile(TextBox target,string filter) { using(OpenFileDialog d=new OpenFileDialog{Filter="可执行文件|"+filter+"|所有文件|*.*"}) if(d.ShowDialog(this)==DialogResult.OK) target.Text=d.FileName; }
        void PickFolder(TextBox target) { using(FolderBrowserDialog d=new FolderBrowserDialog()) if(d.ShowDialog(this)==DialogResult.OK) target.Text=d.SelectedPath; }
        /// <summary>
        /// The folder is created first, so opening a download or log folder that does not yet exist
        /// still works.
        /// </summary>
        static void OpenDirectory(string path) { if(String.IsNullOrWhiteSpace(path))return; Directory.CreateDirectory(path); Process.Start(path); }
        /// <summary>
        /// Closing from the window's close box only hides to the tray; a real exit needs the tray
        /// menu to set exiting first, unless the close is not the user's, such as logoff or
        /// shutdown. If stopping the worker throws, the close is cancelled and exiting is reset,
        /// so the tray icon and the log subscription stay alive for a later attempt.
        /// </summary>
        void OnFormClosing(object sender,FormClosingEventArgs args) { if(!exiting&&args.CloseReason==CloseReason.UserClosing) { args.Cancel=true;Hide();return;} try { if(worker!=null)worker.Stop(); } catch(Exception e) { args.Cancel=true;exiting=false;MessageBox.Show(this,e.Message,"退出被延后",MessageBoxButtons.OK,MessageBoxIcon.Warning);return;} tray.Visible=false;tray.Dispose();ClientLog.Written-=LogLine; }
    }
}
