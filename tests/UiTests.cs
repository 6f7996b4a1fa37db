/*
 * Checks window parts built the way the program builds them. It covers the status strip's
 * selection and wrapping, the settings panel's ini round trip, the main window's dashboard and tab
 * list, and the first-run wizard writing a config that the window then loads. Each check runs on a
 * UI thread through Kit.OnUi and reaches private members by name.
 */
using System.Reflection;
using BradaBex.Core;
using System.Windows.Forms;
using BradaBex.UI;
using Xunit;

namespace BradaBex.Tests;

/// <summary>The window's parts as the program creates them (under Xvfb).</summary>
public class UiTests
{


    [Fact]
    public void Strip_keeps_its_selection_across_SetItems_and_raises_Selected_on_Select() => Kit.OnUi(async () =>
    {
        using var strip = new StatusTabStrip { Width = 300 };
        var picked = new List<string>();
        strip.Selected += picked.Add;
        strip.SetItems(new() { ("all", "All servers", SrvDot.Gray), ("isle", "The Isle", SrvDot.Green) });
        // Select raises Selected once. SetItems with the selected id still present keeps the
        // selection and raises nothing, so picked ends with one entry.
        strip.Select("isle");
        strip.SetItems(new() { ("all", "All servers", SrvDot.Gray), ("isle", "The Isle", SrvDot.Red), ("c", "Center", SrvDot.Orange) });
        Assert.Equal("isle", strip.SelectedId);
        Assert.Equal(new[] { "isle" }, picked);
        // many items wrap onto more rows when narrow
        var one = strip.HeightForWidth(2000);
        strip.SetItems(Enumerable.Range(0, 12).Select(i => ($"s{i}", $"Server number {i}", SrvDot.Gray)).ToList());
        Assert.True(strip.HeightForWidth(300) > one);
    });

    [Fact]
    public void Settings_panel_shows_the_files_value_and_saves_an_edit_keeping_the_rest() => Kit.OnUi(async () =>
    {
        using var s = new StandIn();
        var gus = s.Profile.GusIni;
        // The comment line and the password must come through the save untouched, with only
        // MaxPlayers changing.
        File.WriteAllText(gus, "[ServerSettings]\r\nServerAdminPassword=secret1\r\nMaxPlayers=42\r\n; keep me\r\n");
        using var f = new Form();
        var panel = new ServerSettingsPanel(s.Profile, null!);
        f.Controls.Add(panel);
        f.Show();
        var label = Kit.All(panel).OfType<Label>().First(l => l.Text == "Max Players");
        // A setting's edit box is the control right after its label in the parent's control order.
        var box = (TextBox)label.Parent!.Controls[label.Parent.Controls.GetChildIndex(label) + 1];
        Assert.Equal("42", box.Text);
        box.Text = "50";
        Kit.All(panel).OfType<Button>().First(b => b.Text == "Save").PerformClick();
        Assert.Equal("[ServerSettings]\r\nServerAdminPassword=secret1\r\nMaxPlayers=50\r\n; keep me\r\n", File.ReadAllText(gus));
        // an edit whose write fails stays unsaved, and the next Save writes it
        label = Kit.All(panel).OfType<Label>().First(l => l.Text == "Max Players");
        box = (TextBox)label.Parent!.Controls[label.Parent.Controls.GetChildIndex(label) + 1];
        box.Text = "60";
        // A directory at the .arkxtmp path makes the write fail. Once it is removed, the next Save
        // must still write 60, so a failed save leaves the edit pending.
        Directory.CreateDirectory(gus + ".arkxtmp");
        Kit.All(panel).OfType<Button>().First(b => b.Text == "Save").PerformClick();
        Directory.Delete(gus + ".arkxtmp");
        Kit.All(panel).OfType<Button>().First(b => b.Text == "Save").PerformClick();
        Assert.Contains("MaxPlayers=60", File.ReadAllText(gus));
        f.Close();
    });

    [Fact]
    public void Window_dashboard_lists_the_server_and_the_Server_tab_starts_it() => Kit.OnUi(async () =>
    {
        using var s = new StandIn();
        using var shown = new Shown(new MainForm());
        var form = shown.F;
        await (Task)Kit.Call(form, "DashTickAsync")!;
        var dash = (DataGridView)Kit.Get(form, "dash")!;
        // Row 0 is the server, Stopped because nothing started it. Row 1 is marked Σ.
        Assert.Equal(("isle", "Stopped"), (dash.Rows[0].Cells[0].Value, dash.Rows[0].Cells[3].Value));
        Assert.Equal("Σ", dash.Rows[1].Cells[0].Value);
        var tabs = (TabControl)Kit.Get(form, "pbTabs")!;
        // Tests locate tabs by these captions, so this list fixes both their names and their
        // order.
        Assert.Equal(new[] { "Overview", "Server", "RCON Console", "Players", "Logs", "Plugins", "Mods", "Config (ini)", "Player Backups", "Player Directory", "Restore & Automation" },
            tabs.TabPages.Cast<TabPage>().Select(t => t.Text));
        var serverTab = tabs.TabPages.Cast<TabPage>().First(t => t.Text == "Server");
        tabs.SelectedTab = serverTab;
        Kit.All(serverTab).OfType<Button>().First(b => b.Text == "▶ Start").PerformClick();
        // DoEvents pumps messages while polling so the button's handlers can run on this same
        // thread.
        await StandIn.Until(async () => { Application.DoEvents(); return (await s.Cli("--status", "isle")).json.GetProperty("state").GetString() == "Running"; });
    });

    [Fact]
    public void Wizard_save_writes_a_config_the_window_then_loads() => Kit.OnUi(async () =>
    {
        using var s = new StandIn();
        // With the config file gone, the wizard has to write a fresh one.
        File.Delete(ManagerConfig.CfgPath);
        using (var w = new FirstRunWizard())
        {
            ((TextBox)Kit.Get(w, "tFolder")!).Text = s.Root;
            ((TextBox)Kit.Get(w, "tName")!).Text = "My Isle";
            ((NumericUpDown)Kit.Get(w, "nGame")!).Value = s.Game;
            ((NumericUpDown)Kit.Get(w, "nQuery")!).Value = s.Query;
            ((NumericUpDown)Kit.Get(w, "nRcon")!).Value = s.RconPort;
            w.Show();
            // Finish is called directly and must leave DialogResult at OK.
            await (Task)Kit.Call(w, "Finish")!;
            Assert.Equal(DialogResult.OK, w.DialogResult);
        }
        var cfg = ManagerConfig.Load();
        var p = cfg.Servers.Single();
        // The wizard assigns id server1 and derives the executable path from the chosen folder.
        Assert.Equal(("server1", "My Isle", Path.Combine(s.Root, "ShooterGame", "Binaries", "Win64", "ArkAscendedServer.exe")), (p.Id, p.Name, p.ExePath));
        Assert.Equal(s.Root, p.Root);
        // the server starts on the ports chosen, though the session name has a space
        var up = await s.Cli("--start", "server1", "--timeout", "1");
        await s.Cli("--kill", "server1", "--yes");
        Assert.True(up.json.GetProperty("up").GetBoolean());
        using var shown = new Shown(new MainForm());
        Assert.Contains("server1", shown.F.Text);
        // SupFor must return the same supervisor instance the form keeps in its sup field.
        Assert.Same(Kit.Get(shown.F, "sup"), shown.F.SupFor("server1"));
    });
}
