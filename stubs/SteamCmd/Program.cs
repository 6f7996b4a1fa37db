// STAND-IN for Valve's SteamCMD, so the manager's install and update paths can run here. It parses
// the commands the manager sends (+force_install_dir, +login anonymous, +app_info_update,
// +app_info_print <id>, +app_update <id> [-beta <b>] [validate], +quit). The build "Steam" serves is
// read from buildid.txt beside this exe (1 when absent); app_update installs the ASA server stand-in
// (ArkAscendedServer.exe beside this exe) into ShooterGame/Binaries/Win64, default ini files when
// missing, and steamapps/appmanifest_<id>.acf with that build.
static class Program
{
    static int Main(string[] args)
    {
        var here = AppDomain.CurrentDomain.BaseDirectory;
        var build = int.TryParse(File.Exists(Path.Combine(here, "buildid.txt")) ? File.ReadAllText(Path.Combine(here, "buildid.txt")).Trim() : "1", out var b) ? b : 1;
        string? dir = null, branch = "public";
        for (int i = 0; i < args.Length; i++)
        {
            string Next() => i + 1 < args.Length ? args[++i].Trim('"') : "";
            switch (args[i].ToLowerInvariant())
            {
                case "+force_install_dir": dir = Next(); break;
                case "+login": Console.WriteLine($"Logging in user '{Next()}' to Steam Public...OK"); break;
                case "+app_info_update": Next(); break;
                case "-beta": branch = Next(); break;
                case "+app_info_print":
                {
                    var app = Next();
                    Console.WriteLine($"\"{app}\"\n{{\n\t\"common\"\n\t{{\n\t\t\"name\"\t\t\"ARK Survival Ascended Dedicated Server\"\n\t}}\n\t\"depots\"\n\t{{\n\t\t\"branches\"\n\t\t{{\n\t\t\t\"{branch}\"\n\t\t\t{{\n\t\t\t\t\"buildid\"\t\t\"{build}\"\n\t\t\t}}\n\t\t}}\n\t}}\n}}");
                    break;
                }
                case "+app_update":
                {
                    var app = Next();
                    if (dir == null) { Console.WriteLine("ERROR! No install dir (+force_install_dir)."); return 8; }
                    var win64 = Path.Combine(dir, "ShooterGame", "Binaries", "Win64");
                    Directory.CreateDirectory(win64);
                    File.Copy(Path.Combine(here, "ArkAscendedServer.exe"), Path.Combine(win64, "ArkAscendedServer.exe"), true);
                    var cfg = Path.Combine(dir, "ShooterGame", "Saved", "Config", "WindowsServer");
                    Directory.CreateDirectory(cfg);
                    var gus = Path.Combine(cfg, "GameUserSettings.ini");
                    if (!File.Exists(gus)) File.WriteAllText(gus, "[ServerSettings]\r\nRCONEnabled=True\r\nServerAdminPassword=\r\n\r\n[SessionSettings]\r\nSessionName=ASA Server\r\n");
                    var game = Path.Combine(cfg, "Game.ini");
                    if (!File.Exists(game)) File.WriteAllText(game, "[/Script/ShooterGame.ShooterGameMode]\r\n");
                    Directory.CreateDirectory(Path.Combine(dir, "steamapps"));
                    File.WriteAllText(Path.Combine(dir, "steamapps", $"appmanifest_{app}.acf"),
                        $"\"AppState\"\n{{\n\t\"appid\"\t\t\"{app}\"\n\t\"buildid\"\t\t\"{build}\"\n\t\"installdir\"\t\t\"{dir}\"\n}}\n");
                    Console.WriteLine($"Update state (0x61) downloading, progress: 100.00\nSuccess! App '{app}' fully installed.");
                    break;
                }
                case "+quit": return 0;
            }
        }
        return 0;
    }
}
