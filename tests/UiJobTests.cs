using System.Reflection;
using System.Windows.Forms;
using BradaBex.Core;
using BradaBex.UI;
using Xunit;

namespace BradaBex.Tests;

/// <summary>Window jobs that run through Core, on a MainForm built as the program builds it.</summary>
public class UiJobTests
{
    static UiJobTests() { WindowsFormsSynchronizationContext.AutoInstall = false; }

    static object? Get(object o, string name) =>
        typeof(MainForm).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(o);
    static object? Call(object o, string name, params object[] args) =>
        o.GetType().GetMethod(name, BindingFlags.NonPublic | BindingFlags.Instance, null, args.Select(a => a.GetType()).ToArray(), null)!.Invoke(o, args);
    static IEnumerable<Control> All(Control c) => c.Controls.Cast<Control>().SelectMany(x => new[] { x }.Concat(All(x)));
    static TabPage Tab(MainForm f, string name) => ((TabControl)Get(f, "pbTabs")!).TabPages.Cast<TabPage>().First(t => t.Text == name);
    /// <summary>Brings the button's tab to the front (a hidden button takes no click), then clicks it.</summary>
    static void Click(Control root, string text)
    {
        var b = All(root).OfType<Button>().First(x => x.Text == text);
        for (Control? c = b; c != null; c = c.Parent)
            if (c is TabPage tp && tp.Parent is TabControl tc) tc.SelectedTab = tp;
        b.PerformClick();
    }

    static async Task<MainForm> Window(StandIn s, bool start)
    {
        if (start) await s.StartAndWait();
        var f = new MainForm();
        f.Show();
        return f;
    }

    [Fact]
    public async Task Config_ini_tab_masks_secrets_and_saves_unmasked_with_a_backup()
    {
        using var s = new StandIn();
        var gus = s.Profile.GusIni;
        File.WriteAllText(gus, "[ServerSettings]\r\nServerAdminPassword=secret1\r\nMaxPlayers=10\r\n");
        using var f = await Window(s, start: false);
        var box = (TextBox)Get(f, "iniText")!;
        Assert.DoesNotContain("secret1", box.Text);
        box.Text = box.Text.Replace("MaxPlayers=10", "MaxPlayers=20");
        Click(Tab(f, "Config (ini)"), "Save (with backup)");
        await StandIn.Until(() => Task.FromResult(File.ReadAllText(gus).Contains("MaxPlayers=20")));
        Assert.Equal("[ServerSettings]\r\nServerAdminPassword=secret1\r\nMaxPlayers=20\r\n", File.ReadAllText(gus));
        Assert.Single(Directory.GetFiles(Path.GetDirectoryName(gus)!, "GameUserSettings.ini.bak-*"));
    }

    [Fact]
    public async Task Directory_lists_players_and_Show_backups_opens_the_backups_tab_filtered()
    {
        using var s = new StandIn();
        await s.StartAndWait();
        await StandIn.Until(async () => (await s.Cli("--players", "isle")).json.GetProperty("count").GetInt32() == 1);
        await s.Cli("--rcon", "isle", "SaveWorld");
        await s.Cli("--pb-snapshot");
        using var f = await Window(s, start: false);
        Call(f, "DirReload");
        var grid = (DataGridView)Get(f, "dirGrid")!;
        Assert.Equal(("Alice", StandIn.Eos), (grid.Rows[0].Cells[0].Value, grid.Rows[0].Cells[8].Value));
        Assert.IsType<PlayerRecord>(grid.Rows[0].Tag);
        grid.Rows[0].Selected = true;
        Click(Tab(f, "Player Directory"), "Show backups");
        Assert.Equal("Player Backups", ((TabControl)Get(f, "pbTabs")!).SelectedTab.Text);
        Assert.Equal(StandIn.Eos, ((TextBox)Get(f, "pbSearch")!).Text);
        Assert.Equal(1, ((DataGridView)Get(f, "pbGrid")!).Rows.Count);
    }

    [Fact]
    public async Task Logs_tab_shows_the_tail_filtered()
    {
        using var s = new StandIn();
        using var f = await Window(s, start: true);
        Call(f, "RefreshLogList");
        var files = (ComboBox)Get(f, "cLogFile")!;
        files.SelectedItem = files.Items.Cast<string>().First(x => x.EndsWith("ShooterGame.log"));
        ((TextBox)Get(f, "filter")!).Text = "advertising";
        Call(f, "ShowLog");
        var view = ((TextBox)Get(f, "logView")!).Text;
        Assert.Contains("advertising for join", view);
        Assert.DoesNotContain("Commandline", view);
    }

    [Fact]
    public async Task Automation_tab_lists_world_zips_and_restores_the_selected_one_on_a_stopped_server()
    {
        using var s = new StandIn();
        await s.StartAndWait();
        await s.Cli("--world-backup");
        await s.Cli("--stop", "isle");
        var ark = Path.Combine(s.Root, "ShooterGame/Saved/SavedArks/TheIsland_WP/TheIsland_WP.ark");
        var saved = File.ReadAllText(ark);
        File.WriteAllText(ark, "broken");
        using var f = await Window(s, start: false);
        var tab = Tab(f, "Restore & Automation");
        var grid = All(tab).OfType<DataGridView>().Single();
        await (Task)Call(f, "ReloadBackups", grid)!;
        Assert.Equal("isle", grid.Rows[0].Cells[0].Value);
        grid.CurrentCell = grid.Rows[0].Cells[0];
        Click(tab, "Restore selected zip…");
        await StandIn.Until(() => Task.FromResult(File.ReadAllText(ark) == saved));
    }

    [Fact]
    public async Task Dashboard_row_Stop_stops_the_server_and_the_strip_turns_green_then_red()
    {
        using var s = new StandIn();
        using var f = await Window(s, start: true);
        await (Task)Call(f, "RefreshStripStatus")!;
        var strip = (StatusTabStrip)Get(f, "strip")!;
        var panel = ((Dictionary<string, ServerPanel>)Get(f, "serverPanels")!)["isle"];
        Assert.Equal(SrvDot.Green, panel.DotFrom((await Dashboard.Snapshot(ManagerConfig.Load())).Single()));
        await (Task)Call(f, "DashTickAsync")!;
        var dash = (DataGridView)Get(f, "dash")!;
        var stopCol = dash.Columns["bStop"]!.Index;
        typeof(MainForm).GetMethod("Dash_CellClick", BindingFlags.NonPublic | BindingFlags.Instance)!
            .Invoke(f, new object?[] { dash, new DataGridViewCellEventArgs(stopCol, 0) });
        await StandIn.Until(async () => (await s.Cli("--status", "isle")).json.GetProperty("state").GetString() == "Stopped");
        Assert.Equal(SrvDot.Red, panel.DotFrom((await Dashboard.Snapshot(ManagerConfig.Load())).Single()));
    }

    [Fact]
    public async Task Server_panel_sends_RCON_and_shows_the_reply()
    {
        using var s = new StandIn();
        using var f = await Window(s, start: true);
        var panel = ((Dictionary<string, ServerPanel>)Get(f, "serverPanels")!)["isle"];
        var box = All(panel).OfType<TextBox>().First(t => !t.Multiline);
        box.Text = "SaveWorld";
        await (Task)typeof(ServerPanel).GetMethod("SendRcon", BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(panel, null)!;
        var output = All(panel).OfType<TextBox>().First(t => t.Multiline && t.ReadOnly);
        Assert.Contains("> SaveWorld\r\nWorld Saved", output.Text);
        box.Text = "DoExit";
        await (Task)typeof(ServerPanel).GetMethod("SendRcon", BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(panel, null)!;
        Assert.Contains("Use Stop (graceful)", output.Text);
    }
}
