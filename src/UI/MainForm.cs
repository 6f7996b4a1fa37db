/*
 * Builds the main window for the first configured server and wires its services and timers. The
 * constructor loads the configuration and creates the supervisor, scheduler, automation host,
 * event scheduler and backup services. It then lays out a menu, a status strip, a content host and
 * a log pane, and starts WinForms timers that tick on the UI thread. The automation, snapshot and
 * directory timers do work only while this instance holds the watch lock and the host is primary,
 * and each skips a tick while its own busy flag is set. Selecting a strip item shows either the
 * "all" panel holding the feature tabs or a per-server panel, and BuildServerTabs keeps those
 * panels in step with cfg.Servers.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using BradaBex.Core;

namespace BradaBex.UI
{
    public partial class MainForm : Form
    {
        /// <summary>
        /// The null! fields are assigned in the constructor before any timer starts, so handlers
        /// can use them without null checks.
        /// </summary>
        private ManagerConfig cfg = null!;
        /// <summary>
        /// Holds the first profile in cfg.Servers; the constructor adds a blank profile first when
        /// the list is empty, so First() cannot throw.
        /// </summary>
        private ServerProfile P = null!;
        private Supervisor sup = null!;
        private Scheduler sch = null!;
        private WatchLock watchLock = null!;
        /// <summary>
        /// True while this instance holds the watch lock; the watchdog timer sets it when the lock
        /// frees up, and the tray balloon and close prompt read it.
        /// </summary>
        private bool watching;
        private NotifyIcon tray = null!;
        private TextBox log = null!, conOut = null!, conIn = null!, logView = null!, iniText = null!;
        private TextBox tPkg=null!,tSha=null!,tPlug=null!;private Label lStatus=null!,lSched=null!,lIni=null!;
        /// <summary>
        /// Set by the tray Exit item so FormClosing skips the minimize-or-quit prompt.
        /// </summary>
        private DataGridView players=null!;private bool exitRequested;
        private PlayerBackupService pbs=null!;private WorldBackupService wbs=null!;private DataGridView pbGrid=null!;
        private TextBox pbSearch=null!;
        /// <summary>
        /// pbBusy makes the snapshot timer skip a tick instead of starting a second snapshot.
        /// </summary>
        private ComboBox pbTarget=null!;private Label pbStatus=null!;private List<PbEntry> pbIdx=new();private bool pbBusy;
        /// <summary>
        /// Set for the duration of a directory poll so overlapping 15 s ticks do not poll twice.
        /// </summary>
        private bool dirBusy;
        private PlayerDirectory pdir=null!;
        private PlayerDirectoryData pdData=new();
        private DataGridView dirGrid=null!;private TextBox dirSearch=null!;private Label dirStatus=null!;
        private TabControl pbTabs=null!;private AutomationHost host=null!;private ComboBox cLogFile=null!,cIniFile=null!;private bool ticking;
        /// <summary>
        /// Read by host.OtherBusy, ModUpdateWatcher.SchedulerBusy and the event tick gate, so
        /// GUI-run updates hold back that other work.
        /// </summary>
        private bool guiUpdBusy;
        private StatusTabStrip strip=null!;private Panel contentHost=null!,allHost=null!;
        private string iniOriginal="";
        private DataGridView dash=null!;private Label dashStatus=null!;private bool dashBusy;private Font? dashBold;
        /// <summary>
        /// Keys are server ids compared case-insensitively; every panel here is also in
        /// contentById, which additionally holds "all".
        /// </summary>
        private readonly Dictionary<string,ServerPanel> serverPanels=new(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string,Control> contentById=new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Default hint shown for rows that are not managed; managed rows compute their own.
        /// </summary>
        private string buildHintCache="";
        private EventScheduler evs=null!;
        private readonly Dictionary<string,Supervisor> dashSups=new(StringComparer.OrdinalIgnoreCase);
        private readonly HashSet<string> dashOps=new(StringComparer.OrdinalIgnoreCase);
        private TabPage dashTab=null!;private FlowLayoutPanel bar=null!;private System.Windows.Forms.Timer uiTimer=null!;
        private ComboBox tgt=null!;private TextBox who=null!,who2=null!,bp=null!,qty=null!,qual=null!,msg=null!,filter=null!;
        private DataGridView pl=null!,bk=null!;
        /// <summary>
        /// Default to completed no-op tasks, so a call made before real handlers are assigned does
        /// nothing.
        /// </summary>
        private Func<Supervisor,Task> DoStart=_=>Task.CompletedTask,DoStop=_=>Task.CompletedTask,DoKill=_=>Task.CompletedTask,DoUpdate=_=>Task.CompletedTask;

        public MainForm()
        {
            AutoScaleMode = AutoScaleMode.Font;
            Text = "DIY ASA Server Manager v" + typeof(MainForm).Assembly.GetName().Version?.ToString(3);
            Size = new Size(1100, 700); MinimumSize = new Size(800, 520);
            BackColor=Bg;ForeColor=Fg;Font=new Font("Segoe UI",9f);
            cfg=ManagerConfig.Load();
            // Guarantees a profile exists, so P and the services built from it never see an empty
            // server list.
            if(cfg.Servers.Count==0)cfg.Servers.Add(new ServerProfile());
            P=cfg.Servers.First();
            pbs=new PlayerBackupService(cfg.PlayerBackups);
            pdir=new PlayerDirectory(cfg.PlayerBackups);
            wbs=new WorldBackupService(cfg.WorldBackups,cfg.PlayerBackups);
            // The notification callback marshals the balloon onto the UI thread through Ui, then
            // returns the Discord post task for the caller to await.
            sup=new Supervisor(P,m=>{Ui(()=>Notify(m));return Discord.Post(P,m);});
            sch=new Scheduler(sup);
            host=new AutomationHost(cfg,sup,null);
            evs=new EventScheduler(cfg,null,Cli.NotifierFor(P));
            host.Attach(evs);
            // Restores check that the target server is stopped, as --restore does.
            WorldBackupService.StoppedCheck??=sid=>Cli.StoppedReason(Cli.ManagedFor(cfg,wbs,sid).profile);
            // Reports busy while a scheduled-restart countdown or a GUI update runs, so automation
            // work can wait for them.
            host.OtherBusy=()=>sch.InProgress||guiUpdBusy;
            ModUpdateWatcher.SchedulerBusy=_=>sch.InProgress||guiUpdBusy;

            // === Shell layout ===
            var shell = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 4, Padding = new Padding(0), BackColor = Bg };
            // Rows top to bottom: menu (28 px), status strip, content (fills the rest), log pane
            // (100 px).
            shell.RowStyles.Add(new RowStyle(SizeType.Absolute, 28));
            shell.RowStyles.Add(new RowStyle(SizeType.Absolute, UiMetrics.StripMinHeight(15)));
            shell.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            shell.RowStyles.Add(new RowStyle(SizeType.Absolute, 100));

            void FitRows()
            {
                // Lets the strip row grow to the strip's preferred height when it needs more room,
                // but never below the minimum; it runs on strip HeightChanged, shell Resize and
                // once at startup.
                shell.RowStyles[1].Height=Math.Max(UiMetrics.StripMinHeight(15),strip.PreferredSize.Height);
            }

            var mm=new MenuStrip{Dock=DockStyle.Fill};
            mm.BackColor=Panel2;mm.ForeColor=Fg;mm.GripStyle=ToolStripGripStyle.Hidden;
            mm.AutoSize=false;mm.Height=28;
            var tools=new ToolStripMenuItem("Tools");
            tools.DropDownItems.Add("Focus: All servers / feature tabs",null!,(s,e)=>{strip?.Select("all");});
            tools.DropDownItems.Add("Open Player Backups tab",null!,(s,e)=>{strip?.Select("all");SelectToolsTab("Player Backups");});
            tools.DropDownItems.Add("Open Player Directory tab",null!,(s,e)=>{strip?.Select("all");SelectToolsTab("Player Directory");});
            tools.DropDownItems.Add("Open Restore & Automation tab",null!,(s,e)=>{strip?.Select("all");SelectToolsTab("Restore & Automation");});
            mm.Items.Add(tools);
            mm.Items.Add(new ToolStripMenuItem("About",null!,(s,e)=>{
                if(MessageBox.Show("DIY ASA Server Manager "+typeof(MainForm).Assembly.GetName().Version?.ToString(3)+"\n\nStart, stop, update, and back up your own ASA dedicated servers.\nSettings changes apply on the next restart.\n\n"+Product.Disclaimer+"\n\nOpen the tip page?","DIY ASA Server Manager",MessageBoxButtons.YesNo,MessageBoxIcon.Information)==DialogResult.Yes){
                    // A failure to launch the browser is ignored, so the About dialog never
                    // throws.
                    try{Process.Start(new ProcessStartInfo("https://tipjar.example/tip"){UseShellExecute=true});}catch{}
                }}));
            shell.Controls.Add(mm,0,0);
            // Grows the menu row if the scaled menu needs more than 28 px, with 24 px as the
            // floor.
            shell.RowStyles[0].Height=Math.Max(24,mm.PreferredSize.Height);

            strip=new StatusTabStrip{Dock=DockStyle.Fill};
            // Strip selection drives which content control is visible.
            strip.Selected+=id=>ShowContent(id);
            strip.HeightChanged+=FitRows;
            shell.Controls.Add(strip,0,1);

            contentHost=new Panel{Dock=DockStyle.Fill,BackColor=Bg};
            shell.Controls.Add(contentHost,0,2);

            log=new TextBox{Multiline=true,ReadOnly=true,ScrollBars=ScrollBars.Vertical,Dock=DockStyle.Fill,
                BackColor=Color.Black,ForeColor=Color.LightGreen,Font=new Font("Consolas",9f)};
            // SafeLog.Line can fire from any thread, so the append is marshalled through Ui.
            SafeLog.Line+=l=>Ui(()=>log.AppendText(l+Environment.NewLine));
            shell.Controls.Add(log,0,3);
            shell.Resize+=(s,e)=>FitRows();
            FitRows();
            Controls.Add(shell);
            // The timer is created and handed to WireShell before it starts, so WireShell can
            // attach its handlers first.
            uiTimer=new System.Windows.Forms.Timer{Interval=10000};
            WireShell(shell);
            uiTimer.Start();

            var f=new TabControl{Dock=DockStyle.Fill};
            // Keeps the Overview page in dashTab for later reference.
            BuildDashboard(dashTab=Page(f,"Overview"));
            BuildServer(Page(f,"Server"));BuildConsole(Page(f,"RCON Console"));
            BuildPlayers(Page(f,"Players"));BuildLogs(Page(f,"Logs"));
            BuildPlugins(Page(f,"Plugins"));BuildMods(Page(f,"Mods"));
            BuildIni(Page(f,"Config (ini)"));
            BuildPlayerBackups(Page(f,"Player Backups"));BuildDirectory(Page(f,"Player Directory"));
            BuildAutomation(Page(f,"Restore & Automation"));
            // SelectToolsTab searches this TabControl, so it has no effect until this assignment.
            pbTabs=f;

            allHost=new Panel{Dock=DockStyle.Fill,BackColor=Bg};
            allHost.Controls.Add(f);
            // The "all" key lets ShowContent treat the feature tabs like any server panel.
            contentById["all"]=allHost;
            contentHost.Controls.Add(allHost);
            // Must run after strip and contentHost exist, since it adds panels to contentHost and
            // items to the strip.
            BuildServerTabs();

            watchLock=new WatchLock(P.Id);
            // If another instance already holds the lock, the GUI stays on standby and does not
            // start the automation host.
            watching=watchLock.TryAcquire();
            if(watching)host.Start();
            var wd=new System.Windows.Forms.Timer{Interval=10000};   // watchdog handoff (other instance exits)
            // Retries the lock every 10 s; once it is acquired, this instance starts the host and
            // updates the title.
            wd.Tick+=(s,e)=>{if(!watching&&watchLock.TryAcquire()){watching=true;SafeLog.Write($"[{P.Id}] Watchdog taken over by GUI (other instance exited).");host.Start();UpdateTitle();}};
            wd.Start();

            // === Tray ===
            tray = new NotifyIcon { Icon = this.Icon ?? SystemIcons.Application, Text = "DIY ASA Server Manager", Visible = true, ContextMenuStrip = new ContextMenuStrip() };
            tray.ContextMenuStrip.Items.Add("Show", null, (s, e) => ShowFromTray());
            // Sets exitRequested before Close so FormClosing lets the close through without
            // asking.
            tray.ContextMenuStrip.Items.Add("Exit (stops watchdog)", null, (s, e) => { exitRequested = true; Close(); });
            tray.DoubleClick += (s, e) => ShowFromTray();
            Resize += (s, e) => {
                // Minimizing hides the window entirely; only the tray icon remains, and its
                // balloon states whether the watchdog is active.
                if (WindowState == FormWindowState.Minimized) { Hide(); tray.ShowBalloonTip(3000, "DIY ASA Server Manager", "Still running in the tray - watchdog " + (watching ? "active" : "standby"), ToolTipIcon.Info); }
            };
            FormClosing += (s, e) => {
                // No prompt when exit was requested or when this instance is not watching, since
                // closing then stops nothing.
                if (exitRequested || !watching) return;
                if (ModifierKeys==Keys.Control) return;           // Ctrl+close quits without the prompt
                var r = MessageBox.Show(
                    $"Closing DIY ASA Server Manager STOPS the {P.Id} watchdog (crash restarts, scheduled restart, auto-update, events).\n\nYes = minimize to tray (keeps watching)\nNo = quit anyway\nCancel = stay open",
                    "DIY ASA Server Manager", MessageBoxButtons.YesNoCancel, MessageBoxIcon.Warning);
                // Yes cancels the close and minimizes, which the Resize handler turns into hiding
                // to the tray.
                if (r == DialogResult.Yes) { e.Cancel = true; WindowState = FormWindowState.Minimized; }
                else if (r == DialogResult.Cancel) e.Cancel = true;
                else if (!e.Cancel && sup.Busy && MessageBox.Show("An operation is in progress. Quit anyway?", "DIY ASA Server Manager", MessageBoxButtons.YesNo) != DialogResult.Yes) e.Cancel = true;
            };
            // Disposal order: tray icon first, then the automation host, then the watch lock,
            // which releases it for another instance.
            FormClosed += (s, e) => { SafeLog.Write($"[{P.Id}] GUI closed{(watching ? " - watchdog stopped" : "")}."); tray.Visible = false; tray.Dispose(); host.Dispose(); watchLock.Dispose(); };
            UpdateTitle();
            SafeLog.Write($"BradaBex started. Config: {ManagerConfig.CfgPath}. Watchdog {(watching ? "active in GUI" : "owned by another instance (--watch)")}.");
            // Static hooks: a player snapshot is taken before a stop, and world backups react
            // after a save.
            Supervisor.BeforeStop=pbs.SnapshotBeforeStop;Supervisor.AfterSave=wbs.AfterSave;
            var updTimer=new System.Windows.Forms.Timer{Interval=10000};
            // Locals captured by the tick lambda; lastAsa limits the AsaApi scan to once a minute,
            // and the busy flags are per-job.
            DateTime lastUpd=DateTime.MinValue;bool updBusy=false;DateTime lastAsa=DateTime.MinValue;bool asaBusy=false;
            // Example: CheckMinutes 5 gives a server a recheck after max(15,5) = 15 minutes, while
            // 30 waits 30; a server with no saved LastCheck counts from DateTime.MinValue and is
            // due at once.
            updTimer.Tick+=async(s,e)=>{
                // AsaApi checks for every server with the updater on, each at most every
                // max(15, CheckMinutes) min by its own last check; installs happen at restarts.
                // asaBusy is set before the first await, so a tick that arrives during a slow
                // download is skipped. Errors are swallowed so the timer keeps running.
                if(watching&&host.IsPrimary&&(DateTime.Now-lastAsa)>=TimeSpan.FromMinutes(1)&&!asaBusy){asaBusy=true;lastAsa=DateTime.Now;try{foreach(var due in cfg.Servers.Where(pp=>(pp.AsaApi?.Enabled??false)&&(DateTime.Now-(AsaApiState.Load(pp.Id).LastCheck??DateTime.MinValue)).TotalMinutes>=Math.Max(15,pp.AsaApi.CheckMinutes)))await new AsaApiUpdater(SupFor(due.Id)).Check(true);}catch{}finally{asaBusy=false;}}
                // Separate busy flag from the AsaApi check, so a long AsaApi download does not hold
                // back the automation tick (messages, DynamicConfig, mod checks, VPN watch), the
                // event rotation and scheduled world backups, run as --watch runs them.
                if(watching&&!updBusy){updBusy=true;lastUpd=DateTime.Now;try{await host.Tick();if(host.IsPrimary&&!sch.InProgress&&!guiUpdBusy)await evs.Tick(false);if(host.IsPrimary&&wbs.Due(DateTime.Now))await Task.Run(wbs.RunScheduled);}catch(Exception ex){SafeLog.Write("automation error: "+SafeLog.Redact(ex.Message));}finally{updBusy=false;}}
            };updTimer.Start();
            // Runs only on the primary watching instance, when pbs says an interval snapshot is
            // due and none is already running.
            var snapTimer=new System.Windows.Forms.Timer{Interval=60000};   // interval snapshots (all servers)
            snapTimer.Tick+=async(s,e)=>{if(watching&&host.IsPrimary&&pbs.Due(DateTime.Now)&&!pbBusy)await RunSnapshot("interval");};snapTimer.Start();
            var dirTimer=new System.Windows.Forms.Timer{Interval=15000};    // RCON directory poll (watchdog owner only)
            dirTimer.Tick+=async(s,e)=>{
                // Reports how many servers answered and how many players are online, then reloads
                // the directory grid; failures show a redacted message in the status label.
                if(watching&&host.IsPrimary&&!dirBusy&&pdir.PollDue(DateTime.Now)){dirBusy=true;try{var (answered,online)=await pdir.Poll();dirStatus.Text=$"Last RCON poll {DateTime.Now:HH:mm:ss}: {answered} server(s) answered, {online} online.";DirReload();}
                catch(Exception ex){dirStatus.Text="Poll failed: "+SafeLog.Redact(ex.Message);}finally{dirBusy=false;}}};
            dirTimer.Start();
            var timer=new System.Windows.Forms.Timer{Interval=5000};
            // Runs the shared Tick every 5 s; unlike the other timers, no busy flag is checked
            // here.
            timer.Tick+=async(s,e)=>await Tick();timer.Start();
            var schedTimer=new System.Windows.Forms.Timer{Interval=1000};   // countdown must tick per second
            schedTimer.Tick+=(s,e)=>{
                // The schedule advances only on the watching instance, but the label below updates
                // on every instance.
                if(watching)sch.Tick();
                // Shows "off" when scheduling is disabled, otherwise the next restart time, with a
                // note while the countdown runs.
                if(lSched!=null)lSched.Text=!P.ScheduleEnabled?"Scheduled restarts: off":$"Next scheduled restart: {sch.Next:ddd HH:mm}{(sch.InProgress?" (countdown running)":"")}";
            };schedTimer.Start();

            var stripTimer=new System.Windows.Forms.Timer{Interval=10000}; // per-server strip status (every tab)
            // Refreshes the strip on every instance, watching or not.
            stripTimer.Tick+=async(s,e)=>await RefreshStripStatus();stripTimer.Start();
            // On first show, runs Tick and the strip refresh at once instead of waiting up to 10 s
            // for the timers, then selects "all".
            Shown+=async(s,e)=>{await Tick();await RefreshStripStatus();strip.Select("all");};
            // A second subscriber mirrors each log line into the selected server's panel; nothing
            // is mirrored while "all" is selected, and exceptions are swallowed.
            SafeLog.Line+=l=>{try{var sid=strip?.SelectedId;if(sid!=null&&sid!="all"&&serverPanels.TryGetValue(sid,out var sp))sp.Append(l+Environment.NewLine);}catch{}};
        }

        /// <summary>Selects the "All" tab's sub-tab by its text, if present.</summary>
        private void SelectToolsTab(string name)
        {
            // Returns quietly until pbTabs is assigned; the first page whose text matches exactly
            // is selected.
            if(pbTabs==null)return;
            foreach(TabPage tp in pbTabs.TabPages)if(tp.Text==name){pbTabs.SelectedTab=tp;break;}
        }

        private void BuildServerTabs()
        {
            // Build/refresh the strip + content from cfg.Servers.
            var items=new List<(string id,string label,SrvDot dot)>{ ("all","All servers",SrvDot.Gray) };
            foreach(var p in cfg.Servers)
            {
                // Managed profiles pass their map to the label, and ArkAsm entries below do not.
                string label=LaunchArgsUtil.StripLabel(p.Name,p.Id,Dashboard.ManagedMap(p));
                items.Add((p.Id,label,SrvDot.Gray));
                if(!serverPanels.ContainsKey(p.Id))
                {
                    // A panel is created once per id and starts hidden; ShowContent reveals it
                    // when selected.
                    var sp=new ServerPanel(this,p.Id,p,null){Dock=DockStyle.Fill,Visible=false};
                    serverPanels[p.Id]=sp;contentById[p.Id]=sp;contentHost.Controls.Add(sp);
                }
            }
            foreach(var s in Dashboard.VisibleArkAsm(cfg))
            {
                items.Add((s.Id,LaunchArgsUtil.StripLabel(s.Name,s.Id),SrvDot.Gray));
                if(!serverPanels.ContainsKey(s.Id))
                {
                    // ArkAsm panels pass null as the profile and the entry as the fourth argument,
                    // the reverse of managed panels.
                    var sp=new ServerPanel(this,s.Id,null,s){Dock=DockStyle.Fill,Visible=false};
                    serverPanels[s.Id]=sp;contentById[s.Id]=sp;contentHost.Controls.Add(sp);
                }
            }
            // Iterates a copy of the keys, because panels are removed from the dictionary inside
            // the loop.
            foreach(var id in serverPanels.Keys.ToList())
            {
                if(cfg.Get(id)==null)
                {
                    var pbProf=cfg.PlayerBackups.Servers.FirstOrDefault(x=>x.Id.Equals(id,StringComparison.OrdinalIgnoreCase));
                    // A panel whose id is gone from cfg is kept only if a player-backup entry
                    // exists and CoveredByManaged returns false for it.
                    if(pbProf==null||Dashboard.CoveredByManaged(cfg,pbProf))
                    {
                        contentHost.Controls.Remove(serverPanels[id]);
                        serverPanels[id].Dispose();serverPanels.Remove(id);contentById.Remove(id);
                    }
                }
            }
            // The strip is replaced with the rebuilt list, "All servers" first.
            strip.SetItems(items);
        }

        private void ShowContent(string id)
        {
            // Hides every child, allHost included, so an unknown id leaves the content area blank.
            foreach(var c in contentHost.Controls)((Control)c).Visible=false;
            if(contentById.TryGetValue(id,out var ctl)){ctl.Visible=true;ctl.BringToFront();}
            UpdateTitle();
        }

        /// <summary>Polls each server to refresh the strip dots/labels and each server panel's status.</summary>
        private async Task RefreshStripStatus()
        {
            try
            {
                // Every row comes from one Dashboard snapshot, so the dots and panels match one
                // pass.
                var rows=await Dashboard.Snapshot(cfg);
                var items=new List<(string id,string label,SrvDot dot)>{ ("all","All servers",SrvDot.Gray) };
                foreach(var r in rows)
                {
                    serverPanels.TryGetValue(r.Id,out var sp);
                    // Without a panel, the State text decides the dot: "Running" in any case gives
                    // green, anything else red.
                    var dot=sp!=null?sp.DotFrom(r):(string.Equals(r.State,"Running",StringComparison.OrdinalIgnoreCase)?SrvDot.Green:SrvDot.Red);
                    string lbl=LaunchArgsUtil.StripLabel(r.Name,r.Id,r.Map);
                    items.Add((r.Id,lbl,dot));
                    if(sp!=null)
                    {
                        // Rows that are not managed keep the cached hint.
                        string hint=buildHintCache;
                        if(r.Managed)
                        {
                            try
                            {
                                var su=SupFor(r.Id);
                                string inst=new AsaApiUpdater(su).Installed().version;
                                // With an installed version v the hint is "AsaApi v"; with none,
                                // it is "vanilla" for vanilla launches and "-" otherwise.
                                hint=string.IsNullOrWhiteSpace(inst)?(su.P.LaunchVanilla?"vanilla":"-"):"AsaApi "+inst;
                            }
                            catch{hint="-";}
                        }
                        sp.ApplyStatus(r,hint);
                    }
                }
                // Replacing the items updates dots and labels, such as a changed map, on each
                // refresh.
                strip.SetItems(items);
            }
            catch(Exception ex){SafeLog.Write("strip refresh: "+SafeLog.Redact(ex.Message));}
        }

        /// <summary>
        /// Does nothing once the form is disposed; BeginInvoke queues the action without blocking
        /// the calling thread.
        /// </summary>
        private void Ui(Action a){if(IsDisposed)return;if(InvokeRequired)BeginInvoke(a);else a();}
        private void Notify(string m){if(tray!=null&&!IsDisposed)tray.ShowBalloonTip(3000,"DIY ASA Server Manager",m,ToolTipIcon.Info);}
        /// <summary>
        /// The page starts at the size its controls were placed for (a 12 px margin around 1100 x 576),
        /// so their anchors then fit them to the page's real size. Without it a page is 100 x 100 until
        /// the TabControl gets its handle, and every bottom- or right-anchored control ends up past it.
        /// </summary>
        private static TabPage Page(TabControl t,string n){var p=new TabPage(n){BackColor=Bg,ForeColor=Fg};t.TabPages.Add(p);p.Size=new Size(1124,600);return p;}
        /// <summary>
        /// Disables the button while its handler runs, so a second click cannot start it again,
        /// logs any exception redacted, and re-enables it in finally.
        /// </summary>
        private Button B(Control p,string t,int x,int y,int w,Func<Task> h)
        {
            var btn=new Button{Text=t,Left=x,Top=y,Width=w,Height=30,FlatStyle=FlatStyle.Flat,BackColor=Panel2,ForeColor=Fg};
            btn.Click+=async(s,e)=>{btn.Enabled=false;try{await h();}catch(Exception ex){SafeLog.Write("Error: "+SafeLog.Redact(ex.Message));}finally{btn.Enabled=true;}};
            p.Controls.Add(btn);return btn;
        }
        /// <summary>
        /// Creates a themed text box at an absolute position with an optional initial value.
        /// </summary>
        private TextBox T(Control p,int x,int y,int w,string v="")
        {var t=new TextBox{Left=x,Top=y,Width=w,Text=v,BackColor=Panel2,ForeColor=Fg};p.Controls.Add(t);return t;}
        /// <summary>Shows an operation's output: written to the log pane.</summary>
        private void L(Control p,string text)=>SafeLog.Write(text);
        /// <summary>
        /// Places the label 3 px below y, auto-sized, at the same x.
        /// </summary>
        private Label L(Control p,string t,int x,int y)
        {var l=new Label{Text=t,Left=x,Top=y+3,AutoSize=true};p.Controls.Add(l);return l;}
        /// <summary>
        /// True only when the user answers Yes.
        /// </summary>
        private bool Confirm(string q)=>MessageBox.Show(q,"BradaBex",MessageBoxButtons.YesNo,MessageBoxIcon.Question)==DialogResult.Yes;
    }
}
