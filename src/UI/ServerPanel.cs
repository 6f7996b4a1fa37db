/*
 * Builds the control panel for one server and routes its user actions to the hosting form. The
 * Start, Stop, Kill, Update and Restart buttons call the host's Dash methods. The two checkboxes
 * write profile flags through SaveFlag. Commands typed or picked in the Rcon row go through the
 * host's supervisor, and results land in the output box. A server counts as managed only when a
 * profile is supplied; otherwise every control that acts is disabled and the panel only shows
 * status. The host pushes updates through ApplyStatus and Append, which hop onto the UI thread
 * themselves and can be called from any thread.
 */
using BradaBex.Core;
using System;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace BradaBex.UI;

public class ServerPanel : UserControl
{
    private static readonly Color Bg = Color.FromArgb(30,30,34);
    private static readonly Color Panel2 = Color.FromArgb(42,42,48);
    private static readonly Color Fg = Color.Gainsboro;
    /// <summary>
    /// Two presets end with a space, so picking one leaves the command name in the text box ready
    /// for the text that follows it.
    /// </summary>
    private static readonly string[] RconPresets = { "ListPlayers", "SaveWorld", "GetChat",
        "DestroyWildDinos", "Broadcast ", "ServerChat " };

    private readonly MainForm host;
    private readonly string id;
    /// <summary>
    /// True exactly when a profile was passed; it gates flag saving, Rcon sending and whether the
    /// action controls start enabled.
    /// </summary>
    private readonly bool managed;
    private readonly ServerProfile? prof;
    private readonly PbServer? pb;
    private Label lState=null!, lPlayers=null!, lVer=null!, lPid=null!, lMap=null!, lNote=null!;
    private CheckBox cbAutoRestart=null!, cbAutoUpdate=null!;
    private Button bStart=null!,bStop=null!,bKill=null!,bUpdate=null!,bRestart=null!,bSend=null!;
    private ComboBox cRcon=null!;
    private TextBox tRcon=null!, tOut=null!;
    /// <summary>
    /// Shared by all five buttons built through Act, so while one host action is awaiting, clicks
    /// on any of them are ignored.
    /// </summary>
    private bool busy;

    public ServerPanel(MainForm host, string id, ServerProfile? prof, PbServer? pb)
    {
        this.host=host; this.id=id; this.prof=prof; this.pb=pb;
        // The tips field initializer has already run at this point, so the tooltip exists and its
        // lifetime is tied to the panel's disposal.
        Disposed+=(_,__)=>tips.Dispose();
        managed = prof!=null;
        Dock=DockStyle.Fill; BackColor=Bg; ForeColor=Fg; Font=new Font("Segoe UI",9.0f);
        var root = new TableLayoutPanel { Dock=DockStyle.Fill, ColumnCount=1, RowCount=4,
            Padding=new Padding(8), BackColor=Bg };
        // Row heights are fixed for the status strip, Server group and Rcon group; the tabs in the
        // last row take the remaining space.
        root.RowStyles.Add(new RowStyle(SizeType.Absolute,28));
        root.RowStyles.Add(new RowStyle(SizeType.Absolute,110));
        root.RowStyles.Add(new RowStyle(SizeType.Absolute,78));
        root.RowStyles.Add(new RowStyle(SizeType.Percent,100));
        Controls.Add(root);

        var sf = new FlowLayoutPanel { Dock=DockStyle.Fill, WrapContents=true, AutoSize=false, BackColor=Bg };
        lState=StatusLabel("Server State: …"); lPlayers=StatusLabel("Players -/-"); lVer=StatusLabel("Version: -");
        lPid=StatusLabel("PID: -"); lMap=StatusLabel("Map: -"); lNote=StatusLabel(""); lNote.ForeColor=Color.Khaki;
        foreach (var l in new[]{lState,lPlayers,lVer,lPid,lMap,lNote}) sf.Controls.Add(l);
        root.Controls.Add(sf,0,0);

        var g1 = new GroupBox { Text="Server", Dock=DockStyle.Fill, ForeColor=Fg, Padding=new Padding(8) };
        var t1 = new TableLayoutPanel { Dock=DockStyle.Fill, ColumnCount=6, RowCount=2 };
        // Five fixed columns hold the action buttons; the sixth absorbs leftover width, and row
        // two spans all six for the checkboxes.
        for(int i=0;i<5;i++) t1.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute,100));
        t1.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100));
        t1.RowStyles.Add(new RowStyle(SizeType.Absolute,34)); t1.RowStyles.Add(new RowStyle(SizeType.Absolute,28));
        bStart=Act("Start", async()=>await host.DashStart(id));
        bStop =Act("Stop",  async()=>await host.DashStop(id));
        bKill =Act("Kill",  async()=>await host.DashKill(id));
        bUpdate=Act("Update",async()=>await host.DashUpdate(id));
        bRestart=Act("Restart",async()=>await host.DashRestart(id));
        t1.Controls.Add(bStart,0,0); t1.Controls.Add(bStop,1,0); t1.Controls.Add(bKill,2,0);
        t1.Controls.Add(bUpdate,3,0); t1.Controls.Add(bRestart,4,0);
        cbAutoRestart=new CheckBox{Text="Enable Auto Restart",AutoSize=true,ForeColor=Fg,
            Checked=managed && prof!.AutoRestart, Dock=DockStyle.Left};
        cbAutoUpdate=new CheckBox{Text="Enable Auto Update",AutoSize=true,ForeColor=Fg,
            Checked=managed && prof!.UpdateEnabled, Dock=DockStyle.Left};
        // A non-null Tag marks a programmatic sync from ApplyStatus; returning early keeps that
        // sync from saving the profile again.
        cbAutoRestart.CheckedChanged += (_,__)=>{ if (cbAutoRestart.Tag!=null) return;
            SaveFlag(nameof(ServerProfile.AutoRestart), cbAutoRestart.Checked, v=>prof!.AutoRestart=v); };
        cbAutoUpdate.CheckedChanged += (_,__)=>{ if (cbAutoUpdate.Tag!=null) return;
            SaveFlag(nameof(ServerProfile.UpdateEnabled), cbAutoUpdate.Checked, v=>prof!.UpdateEnabled=v); };
        var flags = new FlowLayoutPanel { Dock=DockStyle.Fill, WrapContents=false };
        flags.Controls.Add(cbAutoRestart); flags.Controls.Add(cbAutoUpdate);
        t1.Controls.Add(flags,0,1); t1.SetColumnSpan(flags,6);
        g1.Controls.Add(t1); root.Controls.Add(g1,0,1);

        var g2 = new GroupBox { Text="Rcon", Dock=DockStyle.Fill, ForeColor=Fg, Padding=new Padding(8) };
        var t2 = new TableLayoutPanel { Dock=DockStyle.Fill, ColumnCount=3, RowCount=2 };
        t2.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100));
        t2.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute,160));
        t2.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute,80));
        t2.RowStyles.Add(new RowStyle(SizeType.Absolute,20)); t2.RowStyles.Add(new RowStyle(SizeType.Absolute,28));
        var hint = new Label{Text="Enter a command to send, or select one from the drop down list.",
            Dock=DockStyle.Fill,ForeColor=Color.Silver,AutoEllipsis=true};
        t2.Controls.Add(hint,0,0); t2.SetColumnSpan(hint,3);
        tRcon = new TextBox{Dock=DockStyle.Fill,BackColor=Color.Black,ForeColor=Color.White};
        cRcon = new ComboBox{Dock=DockStyle.Fill,DropDownStyle=ComboBoxStyle.DropDownList,BackColor=Panel2,ForeColor=Fg};
        foreach (var pr in RconPresets) cRcon.Items.Add(pr);
        // Choosing a preset only fills the text box; nothing is sent until Send is clicked or
        // Enter is pressed.
        cRcon.SelectedIndexChanged += (_,__)=>{ if (cRcon.SelectedItem is string s) tRcon.Text=s; };
        bSend = new Button { Text="Send", Dock=DockStyle.Fill, FlatStyle=FlatStyle.Flat,
            BackColor=Panel2, ForeColor=Fg };
        bSend.Click += async (_,__)=> await SendRcon();
        // SuppressKeyPress keeps the Enter key from being handled further by the text box after
        // the send starts.
        tRcon.KeyDown += async (_,e)=>{ if (e.KeyCode==Keys.Enter){ e.SuppressKeyPress=true; await SendRcon(); } };
        t2.Controls.Add(tRcon,0,1); t2.Controls.Add(cRcon,1,1); t2.Controls.Add(bSend,2,1);
        g2.Controls.Add(t2); root.Controls.Add(g2,0,2);

        var tabs = new TabControl { Dock=DockStyle.Fill };
        var outTab = new TabPage("Output"){BackColor=Bg,ForeColor=Fg};
        tOut = new TextBox { Dock=DockStyle.Fill, Multiline=true, ReadOnly=true,
            ScrollBars=ScrollBars.Both, WordWrap=false, BackColor=Color.Black,
            ForeColor=Color.LightGreen, Font=new Font("Consolas",9.0f) };
        outTab.Controls.Add(tOut);
        var setTab = new TabPage("Server Settings"){BackColor=Bg,ForeColor=Fg};
        setTab.Controls.Add(new ServerSettingsPanel(prof!, pb!){Dock=DockStyle.Fill});
        tabs.TabPages.Add(outTab); tabs.TabPages.Add(setTab);
        root.Controls.Add(tabs,0,3);

        // For an unmanaged server, all action, flag and Rcon controls are disabled and given an
        // explanatory tooltip, leaving only display.
        if (!managed)
        {
            foreach (var c in new Control[]{bStart,bStop,bKill,bUpdate,bRestart,cbAutoRestart,
                cbAutoUpdate,bSend,tRcon,cRcon}) { c.Enabled=false; Tip(c,"Managed by ArkASM"); }
            tOut.AppendText($"[{id}] Read-only: managed by ArkASM. " +
                            "Status/players refresh automatically.\r\n");
        }
    }

    private static Label StatusLabel(string t)=>new(){Text=t,AutoSize=true,ForeColor=Fg,
        Margin=new Padding(0,2,16,2)};

    /// <summary>
    /// Sets busy before awaiting and clears it in finally, so a throwing host action still lets the
    /// buttons respond afterwards.
    /// </summary>
    private Button Act(string t, Func<Task> h)
    {
        var b = new Button { Text=t, Dock=DockStyle.Fill, FlatStyle=FlatStyle.Flat,
            BackColor=Panel2, ForeColor=Fg, Margin=new Padding(2) };
        b.Click += async (_,__)=>{ if(busy) return; busy=true;
            try { await h(); } finally { busy=false; } };
        return b;
    }
    // One tooltip for the whole panel, disposed with it.
    private readonly ToolTip tips = new();
    private void Tip(Control c,string m)=>tips.SetToolTip(c,m);

    /// <summary>
    /// Changes the in-memory profile through apply, then has the host back it up and save it;
    /// running watchers must reload to see the change. Error text is redacted before it is logged
    /// or shown.
    /// </summary>
    private void SaveFlag(string name, bool val, Action<bool> apply)
    {
        if (!managed || prof==null) return;
        try {
            apply(val);
            host.BackupAndSaveProfile(prof);
            SafeLog.Write($"[{prof.Id}] {name}={val} saved to servermanager.json. " +
                          "If a headless --watch owns this server, restart that watcher (or the GUI watchdog) to apply.");
            Append($"Saved {name}={val}. Watcher reload needed if --watch is running separately.\r\n");
        } catch (Exception ex) {
            SafeLog.Write($"[{id}] save {name} failed: {SafeLog.Redact(ex.Message)}");
            MessageBox.Show("Save failed: " + SafeLog.Redact(ex.Message));
        }
    }

    /// <summary>
    /// Blank or whitespace-only input does nothing. Commands beginning with DoExit, in any letter
    /// case, are refused with a pointer to Stop. Both responses and exception messages are redacted
    /// before they are echoed to the output.
    /// </summary>
    private async Task SendRcon()
    {
        if (!managed || prof==null) return;
        string cmd = (tRcon.Text ?? "").Trim();
        if (cmd.Length==0) return;
        if (cmd.StartsWith("DoExit", StringComparison.OrdinalIgnoreCase))
        { Append("> Use Stop (graceful) instead of raw DoExit.\r\n"); return; }
        Append("> "+cmd+"\r\n");
        try {
            string resp = await host.SupFor(prof.Id).Rcon(cmd, 15000);
            Append(SafeLog.Redact(resp.Trim())+"\r\n");
        } catch (Exception ex) { Append("! "+SafeLog.Redact(ex.Message)+"\r\n"); }
    }

    /// <summary>
    /// Callable from any thread: off the UI thread it posts itself with BeginInvoke and returns
    /// without waiting. After disposal the text is silently dropped.
    /// </summary>
    public void Append(string s)
    {
        if (IsDisposed) return;
        if (InvokeRequired) { BeginInvoke(new Action(()=>Append(s))); return; }
        tOut.AppendText(s);
    }

    /// <summary>
    /// Uses the same marshalling as Append. The Version text comes from buildHint rather than the
    /// row, and shows "-" when the hint is blank.
    /// </summary>
    public void ApplyStatus(DashRow r, string buildHint)
    {
        if (IsDisposed) return;
        if (InvokeRequired) { BeginInvoke(new Action(()=>ApplyStatus(r,buildHint))); return; }
        bool up = string.Equals(r.State,"Running",StringComparison.OrdinalIgnoreCase);
        // A STUCK prefix in the note colours even a Stopped state orange. For example, State
        // "Stopped" with Note "STUCK 5m" shows orange, not red.
        bool transitional = r.State is "Starting" or "Loading" or "Updating" ||
                  (r.Note??"").StartsWith("STUCK",StringComparison.OrdinalIgnoreCase);
        lState.Text = "Server State: " + r.State + (managed ? "" : " (ArkASM)");
        lState.ForeColor = up ? Color.LightGreen : transitional ? Color.Orange : Color.IndianRed;
        string map;
        // Unmanaged servers show the reported map. Managed ones derive the map from the profile
        // and ignore r.Map, falling back to "?" when it is empty.
        if (!managed) map = string.IsNullOrWhiteSpace(r.Map) ? "?" : r.Map;
        else { string? mm = Dashboard.ManagedMap(prof!); map = mm is { Length:>0 } ? mm : "?"; }
        // Only managed servers know a maximum. For example, 3 players with a limit of 70 reads
        // "Players 3/70", while an unmanaged row with no count reads "Players -".
        int? max = managed ? LaunchArgsUtil.MaxPlayers(prof!.LaunchArgs) : null;
        lPlayers.Text = max.HasValue ? $"Players {(r.Players?.ToString() ?? "-")}/{max}"
                                     : $"Players {(r.Players?.ToString() ?? "-")}";
        lVer.Text = "Version: " + (string.IsNullOrWhiteSpace(buildHint) ? "-" : buildHint);
        lPid.Text = "PID: " + (r.Pid?.ToString() ?? "-");
        lMap.Text = "Map: " + map;
        lNote.Text = r.Note ?? "";
        if (managed && prof!=null)
        {
            // Tags are set around the assignments so the CheckedChanged handlers skip saving, then
            // cleared so later user clicks save again.
            cbAutoRestart.Tag="sync"; cbAutoUpdate.Tag="sync";
            cbAutoRestart.Checked = prof.AutoRestart;
            cbAutoUpdate.Checked = prof.UpdateEnabled;
            cbAutoRestart.Tag=null; cbAutoUpdate.Tag=null;
        }
    }

    /// <summary>
    /// Checks run in order, so Running wins over any note. The STUCK test here matches anywhere in
    /// the note, whereas ApplyStatus matches only a prefix. For example, State "Crashed" with Note
    /// "was STUCK" gives Orange, and an unrecognised state also gives Orange.
    /// </summary>
    public SrvDot DotFrom(DashRow? r)
    {
        if (r==null) return SrvDot.Gray;
        if (string.Equals(r.State,"Running",StringComparison.OrdinalIgnoreCase)) return SrvDot.Green;
        if (r.State is "Starting" or "Loading" or "Updating") return SrvDot.Orange;
        if ((r.Note??"").IndexOf("STUCK",StringComparison.OrdinalIgnoreCase)>=0) return SrvDot.Orange;
        if (r.State is "Stopped" or "Down" or "Crashed") return SrvDot.Red;
        return SrvDot.Orange; // Unknown
    }
}
