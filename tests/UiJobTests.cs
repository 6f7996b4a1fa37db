/*
 * End-to-end checks that the main window's tabs and buttons drive the same core operations as the
 * CLI. Each test runs on a UI thread through Kit.OnUi, builds a StandIn, optionally starts the
 * server through the CLI, then opens a MainForm wrapped in Shown. Private controls and handlers
 * are reached by name through Kit.Get, Kit.Call or reflection. Results are awaited by polling
 * files or CLI status with StandIn.Until, since button handlers finish asynchronously. Declaring
 * the window after the StandIn makes it dispose first, before the StandIn kills the server and
 * deletes its folder.
 */
using System.Reflection;
using System.Windows.Forms;
using BradaBex.Core;
using BradaBex.UI;
using Xunit;

namespace BradaBex.Tests;

/// <summary>Window jobs that run through Core, on a MainForm built as the program builds it.</summary>
public class UiJobTests
{
    /// <summary>
    /// Tabs are found by caption, so First throws if a caption is renamed.
    /// </summary>
    static TabPage Tab(MainForm f, string name) => ((TabControl)Kit.Get(f, "pbTabs")!).TabPages.Cast<TabPage>().First(t => t.Text == name);
    /// <summary>Brings the button's tab to the front (a hidden button takes no click), then clicks it.</summary>
    static void Click(Control root, string text)
    {
        var b = Kit.All(root).OfType<Button>().First(x => x.Text == text);
        // Walking every ancestor also switches nested tab controls to the page that holds the
        // button.
        for (Control? c = b; c != null; c = c.Parent)
            if (c is TabPage tp && tp.Parent is TabControl tc) tc.SelectedTab = tp;
        b.PerformClick();
    }

    static async Task<Shown> Window(StandIn s, bool start)
    {
        // Starting before the form is built means the window's first load already sees the server
        // running.
        if (start) await s.StartAndWait();
        return new Shown(new MainForm());
    }

    [Fact]
    public void Config_ini_tab_masks_secrets_and_saves_unmasked_with_a_backup() => Kit.OnUi(async () =>
    {
        using var s = new StandIn();
        var gus = s.Profile.GusIni;
        // The ini is replaced with a known three-line file so the saved result can be compared
        // byte for byte.
        File.WriteAllText(gus, "[ServerSettings]\r\nServerAdminPassword=secret1\r\nMaxPlayers=10\r\n");
        using var f = await Window(s, start: false);
        var box = (TextBox)Kit.Get(f.F, "iniText")!;
        // The box shows the password masked, yet the saved file must hold secret1 again, so saving
        // has to restore the real secret in place of the mask.
        Assert.DoesNotContain("secret1", box.Text);
        box.Text = box.Text.Replace("MaxPlayers=10", "MaxPlayers=20");
        Click(Tab(f.F, "Config (ini)"), "Save (with backup)");
        // Save finishes asynchronously, so the file is polled before the exact comparison. Exactly
        // one .bak-* copy must then sit beside it.
        await StandIn.Until(() => Task.FromResult(File.ReadAllText(gus).Contains("MaxPlayers=20")));
        Assert.Equal("[ServerSettings]\r\nServerAdminPassword=secret1\r\nMaxPlayers=20\r\n", File.ReadAllText(gus));
        Assert.Single(Directory.GetFiles(Path.GetDirectoryName(gus)!, "GameUserSettings.ini.bak-*"));
    });

    [Fact]
    public void Directory_lists_players_and_Show_backups_opens_the_backups_tab_filtered() => Kit.OnUi(async () =>
    {
        using var s = new StandIn();
        await s.StartAndWait();
        // Players join about a second after start, so the count is polled. SaveWorld and
        // --pb-snapshot then give the directory and the player backups data about Alice.
        await StandIn.Until(async () => (await s.Cli("--players", "isle")).json.GetProperty("count").GetInt32() == 1);
        await s.Cli("--rcon", "isle", "SaveWorld");
        await s.Cli("--pb-snapshot");
        using var f = await Window(s, start: false);
        Kit.Call(f.F, "DirReload");
        var grid = (DataGridView)Kit.Get(f.F, "dirGrid")!;
        // Column 0 holds the name, column 8 the id, and the row's Tag holds the PlayerRecord
        // behind it.
        Assert.Equal(("Alice", StandIn.Eos), (grid.Rows[0].Cells[0].Value, grid.Rows[0].Cells[8].Value));
        Assert.IsType<PlayerRecord>(grid.Rows[0].Tag);
        grid.Rows[0].Selected = true;
        // Show backups must switch to Player Backups, put the selected id into the search box and
        // leave one matching row.
        Click(Tab(f.F, "Player Directory"), "Show backups");
        Assert.Equal("Player Backups", ((TabControl)Kit.Get(f.F, "pbTabs")!).SelectedTab.Text);
        Assert.Equal(StandIn.Eos, ((TextBox)Kit.Get(f.F, "pbSearch")!).Text);
        Assert.Equal(1, ((DataGridView)Kit.Get(f.F, "pbGrid")!).Rows.Count);
    });

    [Fact]
    public void Logs_tab_shows_the_tail_filtered() => Kit.OnUi(async () =>
    {
        using var s = new StandIn();
        using var f = await Window(s, start: true);
        Kit.Call(f.F, "RefreshLogList");
        var files = (ComboBox)Kit.Get(f.F, "cLogFile")!;
        // The game log is picked by the end of its file name. With the filter set, ShowLog keeps
        // only matching lines, so the startup Commandline line must be gone.
        files.SelectedItem = files.Items.Cast<string>().First(x => x.EndsWith("ShooterGame.log"));
        ((TextBox)Kit.Get(f.F, "filter")!).Text = "advertising";
        Kit.Call(f.F, "ShowLog");
        var view = ((TextBox)Kit.Get(f.F, "logView")!).Text;
        Assert.Contains("advertising for join", view);
        Assert.DoesNotContain("Commandline", view);
    });

    [Fact]
    public void Automation_tab_lists_world_zips_and_restores_the_selected_one_on_a_stopped_server() => Kit.OnUi(async () =>
    {
        using var s = new StandIn();
        await s.StartAndWait();
        // SaveWorld gives --world-backup a save to zip. The server is then stopped, and the .ark
        // is overwritten so a restore can be detected.
        await s.Cli("--rcon", "isle", "SaveWorld");
        await s.Cli("--world-backup");
        await s.Cli("--stop", "isle");
        var ark = Path.Combine(s.Root, "ShooterGame/Saved/SavedArks/TheIsland_WP/TheIsland_WP.ark");
        File.WriteAllText(ark, "broken");
        using var f = await Window(s, start: false);
        var tab = Tab(f.F, "Restore & Automation");
        var status = Kit.All(tab).OfType<TextBox>().First(t => t.Multiline && t.ReadOnly);
        // The tab is used only after its status box says it is running in this process, waiting up
        // to five seconds.
        await StandIn.Until(() => Task.FromResult(status.Text.Contains("running in this process")), 5);
        var grid = Kit.All(tab).OfType<DataGridView>().Single();
        // ReloadBackups is awaited directly so the grid is filled before rows are read. The tab is
        // selected so its restore button takes the click.
        await (Task)Kit.Call(f.F, "ReloadBackups", grid)!;
        ((TabControl)Kit.Get(f.F, "pbTabs")!).SelectedTab = tab;
        // The wanted row is the one whose third cell reads manual. Its Tag holds the zip path
        // opened below.
        var row = grid.Rows.Cast<DataGridViewRow>().First(r => (string)r.Cells[2].Value == "manual");
        Assert.Equal("isle", row.Cells[0].Value);
        grid.CurrentCell = row.Cells[0];
        Click(tab, "Restore selected zip…");
        // The restore counts as done when the .ark on disk equals the entry of the same name
        // inside the zip.
        using var zip = System.IO.Compression.ZipFile.OpenRead((string)row.Tag);
        var inZip = new StreamReader(zip.Entries.First(e => e.Name == "TheIsland_WP.ark").Open()).ReadToEnd();
        await StandIn.Until(() => Task.FromResult(File.ReadAllText(ark) == inZip));
    });

    [Fact]
    public void Dashboard_row_Stop_stops_the_server_and_the_strip_turns_green_then_red() => Kit.OnUi(async () =>
    {
        using var s = new StandIn();
        using var f = await Window(s, start: true);
        // The strip status is refreshed by hand. The panel's dot, computed from a fresh snapshot,
        // must be green while the server runs.
        await (Task)Kit.Call(f.F, "RefreshStripStatus")!;
        var strip = (StatusTabStrip)Kit.Get(f.F, "strip")!;
        var panel = ((Dictionary<string, ServerPanel>)Kit.Get(f.F, "serverPanels")!)["isle"];
        Assert.Equal(SrvDot.Green, panel.DotFrom((await Dashboard.Snapshot(ManagerConfig.Load())).Single()));
        await (Task)Kit.Call(f.F, "DashTickAsync")!;
        var dash = (DataGridView)Kit.Get(f.F, "dash")!;
        var stopCol = dash.Columns["bStop"]!.Index;
        // The private cell-click handler is called with the bStop column and row 0, as a click on
        // that cell would call it.
        typeof(MainForm).GetMethod("Dash_CellClick", BindingFlags.NonPublic | BindingFlags.Instance)!
            .Invoke(f.F, new object?[] { dash, new DataGridViewCellEventArgs(stopCol, 0) });
        // Stop completes in the background, so CLI status is polled until Stopped before the dot
        // is checked for red.
        await StandIn.Until(async () => (await s.Cli("--status", "isle")).json.GetProperty("state").GetString() == "Stopped");
        Assert.Equal(SrvDot.Red, panel.DotFrom((await Dashboard.Snapshot(ManagerConfig.Load())).Single()));
    });

    [Fact]
    public void Server_panel_sends_RCON_and_shows_the_reply() => Kit.OnUi(async () =>
    {
        using var s = new StandIn();
        using var f = await Window(s, start: true);
        var panel = ((Dictionary<string, ServerPanel>)Kit.Get(f.F, "serverPanels")!)["isle"];
        // The panel's first single-line box takes the command, and its multiline read-only box
        // collects the replies.
        var box = Kit.All(panel).OfType<TextBox>().First(t => !t.Multiline);
        box.Text = "SaveWorld";
        await (Task)typeof(ServerPanel).GetMethod("SendRcon", BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(panel, null)!;
        var output = Kit.All(panel).OfType<TextBox>().First(t => t.Multiline && t.ReadOnly);
        // Each reply is logged under a "> command" echo line.
        Assert.Contains("> SaveWorld\r\nWorld Saved", output.Text);
        box.Text = "DoExit";
        await (Task)typeof(ServerPanel).GetMethod("SendRcon", BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(panel, null)!;
        // For DoExit, the panel's log must show the hint to use Stop (graceful).
        Assert.Contains("Use Stop (graceful)", output.Text);
    });

    [Fact]
    public void Tabs_keep_their_bottom_rows_inside_the_page_and_the_console_Send_answers() => Kit.OnUi(async () =>
    {
        using var s = new StandIn();
        using var f = await Window(s, start: true);
        var tabs = (TabControl)Kit.Get(f.F, "pbTabs")!;
        foreach (var name in new[] { "RCON Console", "Plugins", "Player Backups", "Restore & Automation", "Players", "Mods" })
        {
            tabs.SelectedTab = Tab(f.F, name);
            // DoEvents lets the newly selected page lay out before its bounds are measured.
            Application.DoEvents();
            // what is anchored to the page's bottom (grids, button rows, the quick-actions group), and what that
            // group holds: each inside its parent, none covering another
            var placed = Kit.All(tabs.SelectedTab).Where(c => c.Parent is GroupBox || (c.Parent is TabPage && c.Anchor.HasFlag(AnchorStyles.Bottom))).ToList();
            foreach (var c in placed)
            {
                // Each checked control must fit inside its parent's client area and must not
                // overlap another checked control with the same parent.
                Assert.True(c.Parent!.ClientRectangle.Contains(c.Bounds), $"{name}: {c.GetType().Name} '{c.Text}' {c.Bounds} outside {c.Parent.ClientRectangle}");
                Assert.DoesNotContain(placed, o => o != c && o.Parent == c.Parent && o.Bounds.IntersectsWith(c.Bounds));
            }
        }
        // Send asks before it runs (answered Yes here), then shows the server's reply
        using var yes = new System.Windows.Forms.Timer { Interval = 100 };
        // Send shows a modal confirmation, and a modal loop would block the test. This timer
        // answers every open modal form with Yes.
        yes.Tick += (_, _) => { foreach (var m in Application.OpenForms.Cast<Form>().Where(x => x.Modal).ToList()) m.DialogResult = DialogResult.Yes; };
        yes.Start();
        ((TextBox)Kit.Get(f.F, "conIn")!).Text = "SaveWorld";
        Click(Tab(f.F, "RCON Console"), "Send");
        var output = (TextBox)Kit.Get(f.F, "conOut")!;
        // The console's reply line carries the server id and "ok:" before the server's text.
        await StandIn.Until(() => Task.FromResult(output.Text.Contains("[isle] ok: World Saved")));
    });

    [Fact]
    public void Mods_tab_tells_the_event_the_running_server_was_started_with() => Kit.OnUi(async () =>
    {
        using var s = new StandIn();
        // The event is stored before start, so the server launches with it. The Mods tab must then
        // name it with its display name, season and mod number.
        Assert.True(AsaEvents.Set(ManagerConfig.Load(), "isle", "SummerBash").ok);
        using var f = await Window(s, start: true);
        var info = Kit.All(Tab(f.F, "Mods")).OfType<Label>().Single(l => l.Text.Contains("Running now"));
        Assert.EndsWith("Running now: Summer Bash (Summer) [mod 927091]", info.Text);
    });
}
