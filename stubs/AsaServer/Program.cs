// STAND-IN for the ARK: Survival Ascended dedicated server, so the manager's own code can run here.
// It is not the game. As ArkAscendedServer.exe it binds the game, query and RCON ports from its launch
// args on 127.0.0.1, writes ShooterGame.log (startup, the "advertising for join" line, players joining
// and leaving as listed in <root>/players.txt) and answers Valve RCON (ListPlayers, SaveWorld, DoExit,
// chat). As AsaApiLoader.exe (a copy of this file) it starts ArkAscendedServer.exe beside it as its
// child and writes logs/ArkApi_<childpid>.log.
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;

static class Program
{
    [DllImport("libc", SetLastError = true)] static extern int open(string path, int flags);
    [DllImport("libc", SetLastError = true)] static extern int dup2(int oldfd, int newfd);

    static string Root = "", Map = "TheIsland_WP", Password = "", LogPath = "";
    static readonly object LogLock = new();
    static readonly Dictionary<string, string> Online = new(); // eos -> name

    static int Main(string[] args)
    {
        // Started with the caller's console: let go of it so nobody waits on our output.
        try { int n = open("/dev/null", 2); if (n >= 0) { dup2(n, 0); dup2(n, 1); dup2(n, 2); } } catch { }
        var dir = AppDomain.CurrentDomain.BaseDirectory;
        var me = Path.GetFileNameWithoutExtension(Environment.GetCommandLineArgs()[0]);
        if (me.Equals("AsaApiLoader", StringComparison.OrdinalIgnoreCase)) return Loader(dir, args);
        return Server(dir, args);
    }

    static int Loader(string dir, string[] args)
    {
        var psi = new ProcessStartInfo(Path.Combine(dir, "ArkAscendedServer.exe"), string.Join(" ", args))
        { UseShellExecute = false, WorkingDirectory = dir };
        using var child = Process.Start(psi)!;
        Directory.CreateDirectory(Path.Combine(dir, "logs"));
        File.WriteAllText(Path.Combine(dir, "logs", $"ArkApi_{child.Id}.log"),
            $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} AsaApi loaded (stand-in loader), server PID {child.Id}\n");
        child.WaitForExit();
        return child.ExitCode;
    }

    static string Opt(string args0, string key) =>
        args0.Split('?').Select(p => p.Split(new[] { '=' }, 2)).FirstOrDefault(kv => kv.Length == 2 && kv[0].Equals(key, StringComparison.OrdinalIgnoreCase))?[1] ?? "";

    static string? IniValue(string text, string section, string key)
    {
        string? cur = null;
        foreach (var raw in text.Split('\n'))
        {
            var l = raw.Trim();
            if (l.StartsWith("[") && l.EndsWith("]")) { cur = l[1..^1]; continue; }
            var eq = l.IndexOf('=');
            if (cur != null && cur.Equals(section, StringComparison.OrdinalIgnoreCase) && eq > 0 && l[..eq].Trim().Equals(key, StringComparison.OrdinalIgnoreCase))
                return l[(eq + 1)..].Trim();
        }
        return null;
    }

    static void Log(string line)
    {
        var stamp = DateTime.UtcNow.ToString("yyyy.MM.dd-HH.mm.ss:fff");
        lock (LogLock) File.AppendAllText(LogPath, $"[{stamp}][  0]{line}\n");
    }

    static int Server(string dir, string[] args)
    {
        Root = Path.GetFullPath(Path.Combine(dir, "..", "..", ".."));
        var a0 = args.FirstOrDefault(a => !a.StartsWith("-")) ?? "";
        if (a0.Length > 0) Map = a0.Split('?')[0];
        var gus = Path.Combine(Root, "ShooterGame", "Saved", "Config", "WindowsServer", "GameUserSettings.ini");
        var gusText = File.Exists(gus) ? File.ReadAllText(gus) : "";
        int Port(string key, string? iniKey, int def) =>
            int.TryParse(Opt(a0, key), out var v) ? v : int.TryParse(iniKey == null ? null : IniValue(gusText, "ServerSettings", iniKey), out v) ? v : def;
        int game = Port("Port", "Port", 7777), query = Port("QueryPort", null, 27015), rcon = Port("RCONPort", "RCONPort", 27020);
        Password = Opt(a0, "ServerAdminPassword");
        if (Password.Length == 0) Password = IniValue(gusText, "ServerSettings", "ServerAdminPassword") ?? "";
        Directory.CreateDirectory(Path.Combine(Root, "ShooterGame", "Saved", "SavedArks", Map));
        LogPath = Path.Combine(Root, "ShooterGame", "Saved", "Logs", "ShooterGame.log");
        Directory.CreateDirectory(Path.GetDirectoryName(LogPath)!);
        File.WriteAllText(LogPath, "");
        Log($"Log file open, {DateTime.Now:MM/dd/yy HH:mm:ss}");
        Log($"Commandline: {string.Join(" ", args)}");
        Log($"Primal Game Data loading for map {Map}");

        using var u1 = new UdpClient(new IPEndPoint(IPAddress.Loopback, game));
        using var u2 = new UdpClient(new IPEndPoint(IPAddress.Loopback, query));
        var l = new TcpListener(IPAddress.Loopback, rcon);
        l.Start();
        int readyMs = int.TryParse(Environment.GetEnvironmentVariable("STANDIN_READY_MS"), out var r) ? r : 3000;
        _ = Task.Run(async () =>
        {
            await Task.Delay(readyMs);
            Log("Server has completed startup and is now advertising for join. (0.01GB Mem)");
            while (true) { WatchPlayers(); await Task.Delay(1000); }
        });
        while (true)
        {
            var c = l.AcceptTcpClient();
            _ = Task.Run(() => Serve(c));
        }
    }

    /// <summary>players.txt: "Name,&lt;32 hex eos&gt;" a line; joins and leaves follow its edits.</summary>
    static void WatchPlayers()
    {
        var now = new Dictionary<string, string>();
        try
        {
            foreach (var line in File.ReadAllLines(Path.Combine(Root, "players.txt")))
            {
                var p = line.Split(',');
                if (p.Length == 2 && p[1].Trim().Length == 32) now[p[1].Trim().ToLowerInvariant()] = p[0].Trim();
            }
        }
        catch { }
        lock (Online)
        {
            foreach (var kv in now.Where(kv => !Online.ContainsKey(kv.Key)).ToList())
            { Online[kv.Key] = kv.Value; Log($"{DateTime.UtcNow:yyyy.MM.dd_HH.mm.ss}: {kv.Value} [UniqueNetId:{kv.Key} Platform:None] joined this ARK!"); }
            foreach (var kv in Online.Where(kv => !now.ContainsKey(kv.Key)).ToList())
            { Online.Remove(kv.Key); Log($"{DateTime.UtcNow:yyyy.MM.dd_HH.mm.ss}: {kv.Value} [UniqueNetId:{kv.Key} Platform:None] left this ARK!"); }
        }
    }

    static byte[] Packet(int id, int type, string body)
    {
        var b = Encoding.UTF8.GetBytes(body);
        var p = new byte[14 + b.Length];
        BitConverter.GetBytes(10 + b.Length).CopyTo(p, 0);
        BitConverter.GetBytes(id).CopyTo(p, 4);
        BitConverter.GetBytes(type).CopyTo(p, 8);
        b.CopyTo(p, 12);
        return p;
    }

    static bool ReadFull(Stream s, byte[] b)
    {
        for (int n = 0; n < b.Length;) { int r = s.Read(b, n, b.Length - n); if (r <= 0) return false; n += r; }
        return true;
    }

    static void Serve(TcpClient c)
    {
        using (c)
        try
        {
            var s = c.GetStream();
            bool authed = false;
            var h = new byte[4];
            while (ReadFull(s, h))
            {
                var body = new byte[BitConverter.ToInt32(h, 0)];
                if (body.Length < 10 || !ReadFull(s, body)) return;
                int id = BitConverter.ToInt32(body, 0), type = BitConverter.ToInt32(body, 4);
                var text = Encoding.UTF8.GetString(body, 8, body.Length - 10);
                if (type == 3)
                {
                    authed = text == Password && Password.Length > 0;
                    var reply = Packet(authed ? id : -1, 2, "");
                    s.Write(reply, 0, reply.Length);
                    continue;
                }
                if (!authed) { var no = Packet(-1, 2, ""); s.Write(no, 0, no.Length); continue; }
                var (answer, exit) = Command(text.Trim());
                var p = Packet(id, 0, answer);
                s.Write(p, 0, p.Length);
                if (exit) { Log("Exiting (DoExit)"); s.Flush(); Thread.Sleep(200); Environment.Exit(0); }
            }
        }
        catch { }
    }

    static (string, bool) Command(string cmd)
    {
        var verb = cmd.Split(' ')[0];
        if (verb.Equals("ListPlayers", StringComparison.OrdinalIgnoreCase))
            lock (Online)
                return (Online.Count == 0 ? "No Players Connected" : string.Join("\n", Online.Select((kv, i) => $"{i}. {kv.Value}, {kv.Key}")) + "\n", false);
        if (verb.Equals("SaveWorld", StringComparison.OrdinalIgnoreCase)) { SaveWorld(); return ("World Saved", false); }
        if (verb.Equals("DoExit", StringComparison.OrdinalIgnoreCase)) return ("Exiting...", true);
        Log("RCON: " + cmd);
        return ("Server received, But no response!! ", false);
    }

    // ---- SaveWorld: the map file and one .arkprofile per online player, as UE property tags ----
    static void SaveWorld()
    {
        var dir = Path.Combine(Root, "ShooterGame", "Saved", "SavedArks", Map);
        Directory.CreateDirectory(dir);
        File.WriteAllText(Path.Combine(dir, Map + ".ark"), $"stand-in world {Map} saved {DateTime.UtcNow:o}\n");
        lock (Online)
            foreach (var kv in Online)
                File.WriteAllBytes(Path.Combine(dir, kv.Key + ".arkprofile"), Profile(kv.Key, kv.Value));
        Log("World Saved");
    }

    static void FStr(BinaryWriter w, string s) { var b = Encoding.ASCII.GetBytes(s); w.Write(b.Length + 1); w.Write(b); w.Write((byte)0); }
    static byte[] FStrBytes(string s) { var m = new MemoryStream(); FStr(new BinaryWriter(m), s); return m.ToArray(); }

    static byte[] Profile(string eos, string name)
    {
        // Numbers derived from the id (low byte never 0), so each player keeps the same ids.
        uint seed = (uint)eos.Aggregate(17, (h, ch) => h * 31 + ch);
        ulong playerDataId = (seed | 1) * 1000003UL;
        var m = new MemoryStream();
        var w = new BinaryWriter(m);
        void Str(string key, string value) { var v = FStrBytes(value); FStr(w, key); FStr(w, "StrProperty"); w.Write((long)v.Length); w.Write(v); }
        FStr(w, "PrimalPlayerDataBP_C");
        Str("PlayerName", name);
        Str("PlayerCharacterName", name);
        FStr(w, "PlayerDataID"); FStr(w, "UInt64Property"); w.Write(8L); w.Write(playerDataId);
        FStr(w, "CharacterStatusComponent_ExtraCharacterLevel"); FStr(w, "UInt16Property"); w.Write(2L); w.Write((ushort)(1 + seed % 99));
        w.Write(Encoding.ASCII.GetBytes("UniqueNetIdRepl"));
        w.Write(new byte[4]);
        FStr(w, "RedpointEOS");
        w.Write((byte)16);
        for (int i = 0; i < 16; i++) w.Write(Convert.ToByte(eos.Substring(i * 2, 2), 16));
        w.Flush();
        return m.ToArray();
    }
}
