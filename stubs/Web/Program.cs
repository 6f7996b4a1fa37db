// STAND-IN for the web services the manager talks to, on 127.0.0.1 only:
//   CurseForge      GET  /v1/mods/{id} (header x-api-key)  -> dates from mods.json ({"<mod id>": "<ISO date>"})
//   AsaApi releases GET  /repos/{owner}/{repo}/releases    -> GitHub shape built from releases/<tag>/*.zip
//                   GET  /releases/<tag>/<file>             -> the zip (size and sha256 digest computed)
//   Discord         POST /api/webhooks/{id}/{token}         -> body appended to discord.log, 204
//   SteamCMD        GET  /steamcmd.zip                      -> the steamcmd stand-in folder, zipped
//                   GET  /v1/info/{app}                     -> buildid from that folder's buildid.txt
// Usage: WebStandin.exe <port> [--root <data dir>] [--steamcmd <steamcmd stand-in dir>]
using System.IO.Compression;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

static class Program
{
    static string Root = ".", SteamDir = "";

    static int Main(string[] args)
    {
        int port = args.Length > 0 && int.TryParse(args[0], out var p) ? p : 8790;
        for (int i = 1; i + 1 < args.Length; i++)
            if (args[i] == "--root") Root = args[++i]; else if (args[i] == "--steamcmd") SteamDir = args[++i];
        Root = Path.GetFullPath(Root);
        if (SteamDir.Length == 0) SteamDir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", "..", "SteamCmd", "bin", "Debug", "net48");
        var h = new HttpListener();
        var baseUrl = $"http://127.0.0.1:{port}";
        h.Prefixes.Add(baseUrl + "/");
        h.Start();
        Console.WriteLine($"web stand-in on {baseUrl}, data {Root}");
        while (true)
        {
            var ctx = h.GetContext();
            try { Handle(ctx, baseUrl); }
            catch (Exception e) { try { Send(ctx, 500, e.Message); } catch { } }
        }
    }

    static void Send(HttpListenerContext ctx, int code, string text, string type = "application/json") =>
        Send(ctx, code, Encoding.UTF8.GetBytes(text), type);

    static void Send(HttpListenerContext ctx, int code, byte[] body, string type)
    {
        ctx.Response.StatusCode = code;
        ctx.Response.ContentType = type;
        ctx.Response.ContentLength64 = body.Length;
        ctx.Response.OutputStream.Write(body, 0, body.Length);
        ctx.Response.Close();
    }

    static void Handle(HttpListenerContext ctx, string baseUrl)
    {
        var req = ctx.Request;
        var parts = req.Url!.AbsolutePath.Trim('/').Split('/').Select(Uri.UnescapeDataString).ToArray();
        if (req.HttpMethod == "POST" && parts.Length == 4 && parts[0] == "api" && parts[1] == "webhooks")
        {
            var body = new StreamReader(req.InputStream).ReadToEnd();
            File.AppendAllText(Path.Combine(Root, "discord.log"), body + "\n");
            Send(ctx, 204, Array.Empty<byte>(), "text/plain");
            return;
        }
        if (parts.Length == 3 && parts[0] == "v1" && parts[1] == "mods")
        {
            if (string.IsNullOrEmpty(req.Headers["x-api-key"])) { Send(ctx, 403, "{\"error\":\"x-api-key required\"}"); return; }
            var mods = File.Exists(Path.Combine(Root, "mods.json"))
                ? JsonSerializer.Deserialize<Dictionary<string, DateTime>>(File.ReadAllText(Path.Combine(Root, "mods.json"))) ?? new()
                : new();
            if (!mods.TryGetValue(parts[2], out var date)) { Send(ctx, 404, "{\"error\":\"not found\"}"); return; }
            // Only id, dateReleased and one latestFiles entry carrying that same date are
            // returned, a small part of CurseForge's mod object, and the api key is only checked
            // for presence, never for its value.
            Send(ctx, 200, JsonSerializer.Serialize(new { data = new { id = long.Parse(parts[2]), dateReleased = date, latestFiles = new[] { new { fileDate = date } } } }));
            return;
        }
        // Any owner and repo get the same list, built from the folders under releases, whereas
        // GitHub answers per repository; a tag containing a hyphen counts as a prerelease, where
        // GitHub uses a flag set on each release, and published_at is the folder's last write
        // time.
        if (parts.Length == 4 && parts[0] == "repos" && parts[3] == "releases")
        {
            var rel = Path.Combine(Root, "releases");
            var list = (Directory.Exists(rel) ? Directory.GetDirectories(rel) : new string[0])
                .Select(d => new DirectoryInfo(d)).OrderByDescending(d => d.LastWriteTimeUtc)
                .Select(d => new
                {
                    tag_name = d.Name,
                    prerelease = d.Name.Contains("-"),
                    published_at = d.LastWriteTimeUtc.ToString("yyyy-MM-ddTHH:mm:ssZ"),
                    assets = d.GetFiles("*.zip").Select(f => new
                    {
                        name = f.Name, size = f.Length,
                        browser_download_url = $"{baseUrl}/releases/{Uri.EscapeDataString(d.Name)}/{Uri.EscapeDataString(f.Name)}",
                        digest = "sha256:" + Hex(File.ReadAllBytes(f.FullName)),
                    }).ToArray(),
                });
            Send(ctx, 200, JsonSerializer.Serialize(list));
            return;
        }
        if (parts.Length == 3 && parts[0] == "releases")
        {
            var f = Path.Combine(Root, "releases", parts[1], parts[2]);
            if (File.Exists(f) && !parts[1].Contains("..") && !parts[2].Contains("..")) Send(ctx, 200, File.ReadAllBytes(f), "application/zip");
            else Send(ctx, 404, "not found", "text/plain");
            return;
        }
        if (parts.Length == 1 && parts[0] == "steamcmd.zip")
        {
            var m = new MemoryStream();
            using (var z = new ZipArchive(m, ZipArchiveMode.Create, true))
                foreach (var f in Directory.GetFiles(SteamDir).Where(f => f.EndsWith(".exe") || f.EndsWith(".config")))
                    z.CreateEntryFromFile(f, Path.GetFileName(f));
            Send(ctx, 200, m.ToArray(), "application/zip");
            return;
        }
        // Any app id gets an answer with a single public branch, unlike api.steamcmd.net, which
        // gives the app's own data.
        if (parts.Length == 3 && parts[0] == "v1" && parts[1] == "info")
        {
            var bf = Path.Combine(SteamDir, "buildid.txt");
            var build = File.Exists(bf) ? File.ReadAllText(bf).Trim() : "1";
            var json = $"{{\"data\":{{\"{parts[2]}\":{{\"depots\":{{\"branches\":{{\"public\":{{\"buildid\":\"{build}\"}}}}}}}}}}}}";
            Send(ctx, 200, json);
            return;
        }
        Send(ctx, 404, "not found", "text/plain");
    }

    static string Hex(byte[] b) { using var s = SHA256.Create(); return BitConverter.ToString(s.ComputeHash(b)).Replace("-", "").ToLowerInvariant(); }
}
