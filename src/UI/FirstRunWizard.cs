/*
 * A modal setup dialog that gathers a server folder, backup folder, name, three ports and an
 * optional Discord webhook. It can install the dedicated server through SteamCMD, then writes a
 * new config holding one server profile and enabled player and world backups. The constructor lays
 * out controls top to bottom with a running y offset, using the Box, Num and Btn helpers. The busy
 * flag, held during the install, makes Btn buttons and Finish ignore clicks. A successful Finish
 * sets DialogResult to OK and closes, and Main only opens the main window on OK.
 */
using System.Diagnostics;
using BradaBex.Core;

namespace BradaBex.UI;

public class FirstRunWizard : Form
{
    private readonly TextBox tFolder, tBackup, tName, tDiscord;
    private readonly NumericUpDown nGame, nQuery, nRcon;
    private readonly Label lStatus;
    private readonly TextBox tLog;
    /// <summary>
    /// True only while InstallSteamCmd runs, so a second install or a save cannot start
    /// mid-install.
    /// </summary>
    private bool busy;

    public FirstRunWizard()
    {
        Text = "DIY ASA Server Manager — first-run setup";
        Size = new Size(780, 680);
        MinimumSize = new Size(700, 560);
        StartPosition = FormStartPosition.CenterScreen;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        BackColor = Color.FromArgb(30, 30, 34);
        ForeColor = Color.Gainsboro;
        Font = new Font("Segoe UI", 9F);

        // Running vertical cursor: each row adds its height plus a gap, e.g. the intro sits at 12
        // and the next row at 128.
        int y = 12;
        var intro = new Label
        {
            Left = 16, Top = y, Width = 730, Height = 108,
            Text = "Welcome. Pick an existing ASA dedicated-server folder, or install a new one with SteamCMD. " +
                   "Config and backups are stored in the data folder (default %LocalAppData%\\DiyAsaServerManager; override with --data-dir, the DIYASA_DATA_DIR environment " +
                   "variable, or a portable.txt file next to the exe).\n\n" +
                   "This software is unofficial and is not affiliated with Studio Wildcard, Snail Games, or Valve."
        };
        Controls.Add(intro);
        y += 116;

        Controls.Add(new Label { Left = 16, Top = y + 4, Width = 140, Height = 22, Text = "Server folder:" });
        tFolder = Box(160, y, 470, "");
        // BrowseFolder is synchronous, so the lambda returns a completed Task to fit the
        // Func<Task> parameter.
        Btn("Browse…", 640, y, 100, () => { BrowseFolder(tFolder); return Task.CompletedTask; });
        y += 32;
        Btn("Install dedicated server with SteamCMD…", 160, y, 280, async () => { await InstallSteamCmd(); });
        y += 36;

        Controls.Add(new Label { Left = 16, Top = y + 4, Width = 140, Height = 22, Text = "Backup folder:" });
        var defBackup = Path.Combine(ManagerConfig.BaseDir, "Backups");
        // Finish falls back to this same path if the box is cleared.
        tBackup = Box(160, y, 470, defBackup);
        Btn("Browse…", 640, y, 100, () => { BrowseFolder(tBackup); return Task.CompletedTask; });
        y += 36;

        Controls.Add(new Label { Left = 16, Top = y + 4, Width = 140, Height = 22, Text = "Server name:" });
        tName = Box(160, y, 280, "ASA Server");
        y += 32;

        Controls.Add(new Label { Left = 16, Top = y + 4, Width = 140, Height = 22, Text = "Game port:" });
        nGame = Num(160, y, 7777);
        Controls.Add(new Label { Left = 260, Top = y + 4, Width = 90, Height = 22, Text = "Query port:" });
        nQuery = Num(350, y, 27015);
        Controls.Add(new Label { Left = 450, Top = y + 4, Width = 80, Height = 22, Text = "RCON port:" });
        nRcon = Num(530, y, 27020);
        y += 36;

        Controls.Add(new Label { Left = 16, Top = y + 4, Width = 140, Height = 22, Text = "Discord webhook:" });
        tDiscord = Box(160, y, 580, "");
        y += 28;
        Controls.Add(new Label
        {
            Left = 160, Top = y, Width = 580, Height = 20,
            ForeColor = Color.DarkGray, Text = "Optional. Leave blank to skip. The URL is stored only in your local config."
        });
        y += 28;

        lStatus = new Label { Left = 16, Top = y, Width = 730, Height = 22, ForeColor = Color.Khaki, Text = "" };
        Controls.Add(lStatus);
        y += 24;

        tLog = new TextBox
        {
            Left = 16, Top = y, Width = 730, Height = 110,
            Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical,
            BackColor = Color.Black, ForeColor = Color.LightGreen, Font = new Font("Consolas", 8.5F)
        };
        Controls.Add(tLog);
        y += 120;

        var tip = new LinkLabel { Left = 16, Top = y, Width = 400, Height = 20, Text = "Tip jar (optional): " + Product.TipUrl, LinkColor = Color.CornflowerBlue };
        // The link region starts at "http" and spans the URL's length; since the text ends with
        // the URL, only the URL part is clickable.
        tip.Links.Add(tip.Text.IndexOf("http", StringComparison.Ordinal), Product.TipUrl.Length, Product.TipUrl);
        tip.LinkClicked += (s, e) => { try { Process.Start(new ProcessStartInfo(Product.TipUrl) { UseShellExecute = true }); } catch { } };
        Controls.Add(tip);

        var save = new Button { Left = 520, Top = y - 2, Width = 110, Height = 28, Text = "Save and continue", BackColor = Color.FromArgb(60, 90, 70), ForeColor = Color.White, FlatStyle = FlatStyle.Flat };
        save.Click += async (s, e) => await Finish();
        Controls.Add(save);

        // Setting DialogResult makes this button close the dialog with Cancel, and Main then exits
        // without opening the main window.
        var cancel = new Button { Left = 636, Top = y - 2, Width = 110, Height = 28, Text = "Cancel", DialogResult = DialogResult.Cancel };
        Controls.Add(cancel);

        AcceptButton = save;
        CancelButton = cancel;
    }

    private TextBox Box(int x, int y, int w, string v)
    {
        var t = new TextBox { Left = x, Top = y, Width = w, Height = 24, Text = v, BackColor = Color.FromArgb(20, 20, 24), ForeColor = Color.Gainsboro };
        Controls.Add(t);
        return t;
    }

    private NumericUpDown Num(int x, int y, int v)
    {
        // Initializers assign in order, so Minimum and Maximum are set before Value; otherwise a
        // default like 27015 would exceed the initial Maximum of 100 and throw.
        var n = new NumericUpDown { Left = x, Top = y, Width = 90, Minimum = 1, Maximum = 65535, Value = v };
        Controls.Add(n);
        return n;
    }

    private void Btn(string text, int x, int y, int w, Func<Task> act)
    {
        var b = new Button { Left = x, Top = y, Width = w, Height = 26, Text = text, BackColor = Color.FromArgb(42, 42, 48), ForeColor = Color.Gainsboro, FlatStyle = FlatStyle.Flat };
        // Clicks are dropped while an install is running.
        b.Click += async (s, e) => { if (busy) return; await act(); };
        Controls.Add(b);
    }

    private void BrowseFolder(TextBox t)
    {
        // Pre-seeding SelectedPath opens the dialog at the folder already typed.
        using var d = new FolderBrowserDialog { SelectedPath = t.Text, Description = "Choose a folder" };
        if (d.ShowDialog(this) == DialogResult.OK) t.Text = d.SelectedPath;
    }

    /// <summary>
    /// Every message is appended to the log box and also shown as the latest status line.
    /// </summary>
    private void Log(string m) { tLog.AppendText(m + Environment.NewLine); lStatus.Text = m; }

    private async Task InstallSteamCmd()
    {
        // With no existing folder, the user picks or creates one; cancelling returns before busy
        // is set.
        if (string.IsNullOrWhiteSpace(tFolder.Text) || !Directory.Exists(tFolder.Text))
        {
            using var d = new FolderBrowserDialog { Description = "Choose an empty or new folder for the dedicated server" };
            if (d.ShowDialog(this) != DialogResult.OK) return;
            Directory.CreateDirectory(d.SelectedPath);
            tFolder.Text = d.SelectedPath;
        }
        busy = true;
        try
        {
            Log("Downloading SteamCMD…");
            var scmd = await Updater.EnsureSteamCmdStatic();
            Log("SteamCMD ready: " + scmd);
            Log("Installing ASA dedicated server (Steam app 2430930, anonymous). This can take a while…");
            // The folder is quoted so a path with spaces stays one SteamCMD argument.
            var args = "+force_install_dir \"" + tFolder.Text.Trim() + "\" +login anonymous +app_update 2430930 validate +quit";
            var (code, output) = await Updater.RunProc(scmd, args, 60);
            // A null output counts as empty; splitting on '\n' and TrimEnd strips the '\r' of CRLF
            // lines, and blank lines are skipped.
            foreach (var line in (output ?? "").Split('\n')) if (!string.IsNullOrWhiteSpace(line)) Log(line.TrimEnd());
            Log("SteamCMD exited with code " + code + ".");
            // Exit codes 0 and 7 give no warning; any other code only logs a warning and does not
            // block saving.
            if (code != 0 && code != 7) Log("Install may have failed. You can still continue if the folder already has a server exe.");
        }
        catch (Exception ex)
        {
            Log("Install failed: " + ex.Message);
        }
        finally { busy = false; }
    }

    private async Task Finish()
    {
        if (busy) return;
        var folder = (tFolder.Text ?? "").Trim();
        if (string.IsNullOrWhiteSpace(folder) || !Directory.Exists(folder))
        {
            MessageBox.Show(this, "Choose a server folder (or install one with SteamCMD first).", "DIY ASA Server Manager");
            return;
        }
        // If no exe is found and the user still says Yes, the standard ShooterGame\Binaries\Win64
        // path is assumed.
        var exe = FindServerExe(folder);
        if (exe is null)
        {
            if (MessageBox.Show(this, "No ArkAscendedServer.exe or AsaApiLoader.exe was found in that folder. Save anyway?", "DIY ASA Server Manager", MessageBoxButtons.YesNo) != DialogResult.Yes) return;
            exe = Path.Combine(folder, "ShooterGame", "Binaries", "Win64", "ArkAscendedServer.exe");
        }
        var name = string.IsNullOrWhiteSpace(tName.Text) ? "ASA Server" : tName.Text.Trim();
        var game = (int)nGame.Value;
        var query = (int)nQuery.Value;
        var rcon = (int)nRcon.Value;
        // All three must differ: 7777, 27015, 27020 passes; 7777 for both game and query is
        // rejected.
        if (game == query || game == rcon || query == rcon)
        {
            MessageBox.Show(this, "Game, query, and RCON ports must be different.", "DIY ASA Server Manager");
            return;
        }
        var discord = (tDiscord.Text ?? "").Trim();
        // Blank skips Discord; anything else must contain "http" somewhere, case-insensitively.
        if (discord.Length > 0 && discord.IndexOf("http", StringComparison.OrdinalIgnoreCase) < 0)
        {
            MessageBox.Show(this, "Discord webhook should be an https URL, or left blank.", "DIY ASA Server Manager");
            return;
        }

        // The data folder must exist before the default backup path is created beneath it and
        // before Save writes the config.
        Directory.CreateDirectory(ManagerConfig.BaseDir);
        var backup = string.IsNullOrWhiteSpace(tBackup.Text) ? Path.Combine(ManagerConfig.BaseDir, "Backups") : tBackup.Text.Trim();
        // If the backup folder cannot be created, nothing is saved and the dialog stays open.
        try { Directory.CreateDirectory(backup); }
        catch (Exception ex) { MessageBox.Show(this, "The backup folder cannot be created: " + ex.Message, "DIY ASA Server Manager"); return; }

        // Built from scratch, so the saved config holds only this one profile; its Id "server1"
        // links it to the player and world backup entries below.
        var cfg = new ManagerConfig();
        var profile = new ServerProfile
        {
            Id = "server1",
            Name = name,
            ExePath = exe,
            ServerRoot = GuessRoot(folder, exe),
            GamePort = game,
            QueryPort = query,
            RconHost = "127.0.0.1",
            RconPort = rcon,
            // The map URL is quoted, so a session name with spaces stays one argument.
            LaunchArgs = $"\"TheIsland_WP?listen?SessionName={Sanitize(name)}?Port={game}?QueryPort={query}?RCONEnabled=True?RCONPort={rcon}\" -WinLiveMaxPlayers=70 -servergamelog",
            DiscordWebhook = discord,
            DiscordEnabled = discord.Length > 0
        };
        cfg.Servers.Add(profile);

        cfg.PlayerBackups.Enabled = true;
        cfg.PlayerBackups.StoreDir = Path.Combine(backup, "PlayerBackups");
        // The player-backup entry reuses the profile's Id as both Id and ManagedId and shares its
        // RCON port.
        cfg.PlayerBackups.Servers = new List<PbServer> { new PbServer
        {
            Id = profile.Id, Name = profile.Name, Root = profile.Root, ManagedId = profile.Id,
            RconPort = rcon, ReadOnly = true, Enabled = true
        } };

        cfg.WorldBackups.Enabled = true;
        cfg.WorldBackups.StoreDir = Path.Combine(backup, "WorldBackups");
        // World backups select servers by profile Id.
        cfg.WorldBackups.ServerIds = new List<string> { profile.Id };

        cfg.Save();
        Log("Saved " + ManagerConfig.CfgPath);
        await Task.CompletedTask;
        // DialogResult OK is what Main checks before running the main form.
        DialogResult = DialogResult.OK;
        Close();
    }

    private static string Sanitize(string s)
    {
        // Invalid file-name characters become spaces, then any '?' (which separates map URL
        // options) and '"' (which would end the quoted URL) are removed, covering platforms whose
        // invalid list lacks them. On Windows "A?B" becomes "A B".
        foreach (var c in Path.GetInvalidFileNameChars()) s = s.Replace(c, ' ');
        return s.Replace("?", "").Replace("\"", "").Trim();
    }

    private static string GuessRoot(string folder, string exe)
    {
        try
        {
            var dir = Path.GetDirectoryName(exe);
            // Backslashes are normalized so the suffix test works with either separator;
            // D:\Asa\ShooterGame\Binaries\Win64\x.exe yields D:\Asa. Any other layout, or an
            // exception, falls back to the chosen folder.
            if (dir is not null && dir.Replace('\\', '/').EndsWith("ShooterGame/Binaries/Win64", StringComparison.OrdinalIgnoreCase))
                return Path.GetFullPath(Path.Combine(dir, "..", "..", ".."));
        }
        catch
        {
        }
        return folder;
    }

    private static string? FindServerExe(string folder)
    {
        // In each location the loader is tried before the plain server exe, so it wins when both
        // exist.
        string[] exes = { "AsaApiLoader.exe", "ArkAscendedServer.exe" };
        string[] roots =
        {
            Path.Combine("ShooterGame", "Binaries", "Win64"),
            Path.Combine("Binaries", "Win64"),
            ""
        };
        // Fixed locations are checked in order: ShooterGame\Binaries\Win64, then Binaries\Win64,
        // then the folder itself.
        foreach (var r in roots)
            foreach (var ex in exes)
            {
                var p = Path.Combine(folder, r, ex);
                if (File.Exists(p)) return p;
            }
        try
        {
            foreach (var ex in exes)
            {
                // Recursive fallback returns the first hit for the loader before trying the server
                // exe; an exception such as an unreadable subfolder abandons the search and yields
                // null.
                var hits = Directory.GetFiles(folder, ex, SearchOption.AllDirectories);
                if (hits.Length > 0) return hits[0];
            }
        }
        catch
        {
        }
        return null;
    }
}
