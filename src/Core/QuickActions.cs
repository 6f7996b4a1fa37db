/*
 * Turns admin actions into RCON command strings and sends them to game servers. Build validates
 * each input and fills placeholders in the configured templates. Resolve maps a free-form player
 * query to an EOS id, a numeric player id and a display name. Targets collects managed servers and
 * eligible auto-detected ones. Run sends one command to one target or to all of them, applies the
 * live-action gates to live targets and returns a result per server instead of failing as a whole.
 */
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Collections.Generic;
using System.IO;
using System;
using System.Linq;

namespace BradaBex.Core;

/// <summary>
/// Exact port of the 1.0.2 admin Quick actions / execute / broadcast (PS
/// Expand-ActionTemplate + Invoke-RconTargets). No WPF — fully unit-testable.
/// </summary>
public static partial class QuickActions
{
    /// <summary>
    /// An EOS id must be exactly 32 hex digits, in either case; a player id must be 1 to 20 decimal
    /// digits.
    /// </summary>
    private static readonly Regex EosRx = new("^[0-9a-fA-F]{32}$"); private static Regex Eos() => EosRx;
    private static readonly Regex NumRx = new(@"^\d{1,20}$"); private static Regex Num() => NumRx;
    /// <summary>
    /// Accepts either Blueprint'...' with no quotes or line breaks inside, or a bare /Game/ path
    /// without whitespace, each optionally wrapped in double quotes.
    /// </summary>
    private static readonly Regex Bp = new Regex("^\"?Blueprint'[^'\"\\r\\n]+'\"?$|^\"?/Game/[^\\s\"]+\"?$");

    /// <summary>Strip control/tab and cap at 400 chars (PS Clean).</summary>
    public static string CleanMsg(string? m)
    {
        // Each run of CR, LF or tab becomes a single space, so "a\r\n\tb" becomes "a b". The
        // result is trimmed and then cut to 400 characters.
        m = Regex.Replace(m ?? "", @"[\r\n\t]+", " ").Trim();
        return m.Length > 400 ? m.Substring(0, 400) : m;
    }
    public static bool IsEos(string? s) => Eos().IsMatch(s ?? "");
    public static bool IsPlayerId(string? s) => Num().IsMatch(s ?? "");

    /// <summary>PS Expand-ActionTemplate: validate the inputs and substitute
    /// placeholders. Throws on invalid input.</summary>
    public static string Build(LiveActionsConfig c, ActionKind k,
        string? eos = null, string? pid = null, string? pid2 = null,
        string? bp = null, int qty = 1, int quality = 0, bool isBp = false, string? msg = null)
    {
        // T reads the captured parameters when it is called, so the cleaned msg and the quoted bp
        // assigned in the cases below are the values that get substituted.
        string T(string t) => t
            .Replace("{eos}", eos ?? "").Replace("{pid}", pid ?? "").Replace("{pid2}", pid2 ?? "")
            .Replace("{bp}", bp ?? "").Replace("{qty}", qty.ToString()).Replace("{quality}", quality.ToString())
            .Replace("{isbp}", isBp ? "1" : "0").Replace("{msg}", msg ?? "");

        switch (k)
        {
            case ActionKind.Broadcast:
                msg = CleanMsg(msg);
                // The emptiness check runs after cleaning, so a message made only of whitespace or
                // line breaks is rejected.
                if (msg.Length == 0) throw new ArgumentException("empty message");
                return T(c.BroadcastTemplate);

            case ActionKind.Kick: case ActionKind.Ban: case ActionKind.Unban:
                // Unban also requires the EOS id. The id is substituted as given, without changing
                // its case.
                if (!IsEos(eos)) throw new ArgumentException("Kick/Ban need the 32-hex EOS id");
                return T(k == ActionKind.Ban ? c.BanTemplate :
                         k == ActionKind.Kick ? c.KickTemplate : c.UnbanTemplate);

            case ActionKind.GiveItem:
                if (!IsPlayerId(pid)) throw new ArgumentException("GiveItemToPlayer needs the numeric ASA player id (not the EOS id)");
                bp = (bp ?? "").Trim();
                if (!Bp.IsMatch(bp)) throw new ArgumentException("Blueprint must look like \"Blueprint'/Game/...'\"");
                // A matching blueprint without a leading quote is wrapped, so Blueprint'/Game/X.X'
                // is substituted as "Blueprint'/Game/X.X'".
                if (!bp.StartsWith("\"")) bp = "\"" + bp + "\"";
                if (qty < 1 || qty > 10000) throw new ArgumentException("qty 1-10000");
                if (quality < 0 || quality > 100) throw new ArgumentException("quality 0-100");
                return T(c.GiveItemTemplate);

            case ActionKind.Teleport:
                if (!IsPlayerId(pid) || !IsPlayerId(pid2)) throw new ArgumentException("Teleport needs numeric ASA player ids");
                return T(c.TeleportTemplate);
        }
        // Raw and any other kind end here. Raw commands are sent as typed instead of being built
        // from a template.
        throw new ArgumentException("use raw console");
    }

    /// <summary>PS Allow-Live: per-kind live-action gates.</summary>
    public static bool AllowedOnLive(LiveActionsConfig c, ActionKind k) => k switch
    {
        ActionKind.Broadcast => c.AllowBroadcast,
        ActionKind.Kick or ActionKind.Ban or ActionKind.Unban => c.AllowKickBan,
        ActionKind.GiveItem => c.AllowGiveItem,
        ActionKind.Teleport => c.AllowTeleport,
        _ => c.AllowRawConsole,
    };

    /// <summary>
    /// PS Resolve-Target, parity: returns EosId, PlayerDataId (numeric ASA id
    /// needed for GiveItem/Teleport), Display. Accepts the 32-hex EOS id, the
    /// numeric ASA id, or a character/platform name (exact, then search; must
    /// be unambiguous).
    /// </summary>
    public static (string? EosId, string? PlayerDataId, string Display) Resolve(PlayerDirectoryData d, string? q)
    {
        q = (q ?? "").Trim();
        // Trimming comes first, so a query of only spaces counts as no player.
        if (q.Length == 0) throw new ArgumentException("no player given");

        if (IsEos(q))
        {
            d.Players.TryGetValue(q, out var r);
            // An EOS query always returns the id in lower case, even when it has no record. In
            // that case the player id is null and the display falls back to the query.
            return (q.ToLowerInvariant(), r?.PlayerDataIds.FirstOrDefault(), r?.Display ?? q);
        }
        if (IsPlayerId(q))
        {
            // A numeric query is matched by scanning every record's player id list. The EOS id is
            // null when no record holds that id.
            var r = d.Players.Values.FirstOrDefault(r => r.PlayerDataIds.Contains(q));
            return (r?.EosId, q, r?.Display ?? q);
        }

        // exact character/platform name first
        var list = d.Players.Values.Where(r =>
            new[] { r.PlatformName }.Concat(r.PlatformNames).Concat(r.CharacterNames).Append(r.CharacterName)
                .Any(n => n.Equals(q, StringComparison.OrdinalIgnoreCase))).ToList();
        // Search runs only when no platform or character name matches the query exactly, ignoring
        // case.
        if (list.Count == 0) list = PlayerDirectory.Search(d, q).ToList();
        if (list.Count == 0) throw new ArgumentException($"No player matches {q}");
        // An ambiguous query throws and lists at most five display names, so a longer list reports
        // "12 players match x: " followed by five names.
        if (list.Count > 1) throw new ArgumentException($"{list.Count} players match {q}: " +
            string.Join(", ", list.Take(5).Select(r => r.Display)) + " - be more specific or use the id");
        var m = list[0];
        return (m.EosId, m.PlayerDataIds.FirstOrDefault(), m.Display);
    }

    /// <summary>PS Resolve-Targets: managed servers + IGNORED auto servers.</summary>
    public static List<RconTarget> Targets(ManagerConfig cfg)
    {
        var list = new List<RconTarget>();
        foreach (var p in cfg.Servers)
        {
            // A server that fails Guard.Check is skipped without any report.
            try { Guard.Check(p); } catch { continue; }
            var sup = new Supervisor(p, null!);
            // Managed targets have Live = false, so Run never applies the live-action gates to
            // them.
            list.Add(new RconTarget { Id = p.Id, Name = p.Name, Live = false,
                Exec = (c, t) => sup.Rcon(c, t) });
        }
        foreach (var a in cfg.PlayerBackups.Servers)
        {
            // Auto servers are added only when they are enabled, are not linked to a managed id,
            // do not repeat an id already listed (ignoring case) and are not covered according to
            // Dashboard.CoveredByManaged.
            if (!a.Enabled || !string.IsNullOrEmpty(a.ManagedId)) continue;
            if (list.Any(x => x.Id.Equals(a.Id, StringComparison.OrdinalIgnoreCase))) continue;
            if (Dashboard.CoveredByManaged(cfg, a)) continue;
            list.Add(new RconTarget { Id = a.Id, Name = a.Name, Live = true,
                Exec = (c, t) => LiveRcon(a, c, t) });
        }
        return list;
    }

    /// <summary>PS Invoke-LiveRcon: RCON credentials from the server's own
    /// GameUserSettings.ini.</summary>
    public static async Task<string> LiveRcon(PbServer s, string cmd, int timeoutMs)
    {
        string? txt = null;
        try
        {
            var gus = s.GusIni();
            if (gus != null && File.Exists(gus)) txt = File.ReadAllText(gus);
        }
        catch { }
        // A configured RconPort above zero wins; otherwise RCONPort is read from the ini. For
        // example, RconPort 0 with RCONPort=27020 gives 27020, and a missing or unparsable value
        // gives 0, which throws.
        int port = s.RconPort > 0 ? s.RconPort
            : (int.TryParse(txt == null ? null : Ini.Get(txt, "ServerSettings", "RCONPort"), out var rp) ? rp : 0);
        if (port <= 0) throw new Exception("RCON port unknown for " + s.Id);
        var adminPass = (txt != null ? Ini.Get(txt, "ServerSettings", "ServerAdminPassword") : null) ?? "";
        // The password is registered with SafeLog before the command is sent; Run passes both
        // output and error text through SafeLog.Redact.
        SafeLog.AddSecret(adminPass);
        return await Rcon.Exec(s.RconHost, port, adminPass, cmd, timeoutMs);
    }

    /// <summary>
    /// PS Invoke-RconTargets: runs one action on one (or all) targets, each
    /// gated by its own live-action flag. Per-server failures (offline, bad pw)
    /// are reported, not fatal. A raw DoExit is refused (Stop is graceful).
    /// `targets` is injectable for tests.
    /// </summary>
    public static async Task<List<(string Id, bool Ok, string Msg)>> Run(ManagerConfig cfg,
        string target, ActionKind k, string cmd, Func<List<RconTarget>>? targets = null)
    {
        // When no targets function is passed, the list is rebuilt from cfg on every call.
        var all = (targets ?? (() => Targets(cfg)))();
        var res = new List<(string, bool, string)>();
        var sel = target.Equals("all", StringComparison.OrdinalIgnoreCase)
            ? all : all.Where(t => t.Id.Equals(target, StringComparison.OrdinalIgnoreCase)).ToList();
        if (sel.Count == 0) throw new ArgumentException("Unknown server " + target);
        // Only Raw commands are checked. After leading spaces are trimmed, any prefix "DoExit" in
        // any case is refused, such as "doexit 0", and the check runs before any server is
        // contacted.
        if (k == ActionKind.Raw && cmd.Trim().StartsWith("DoExit", StringComparison.OrdinalIgnoreCase))
            throw new ArgumentException("Use Stop (graceful) instead of raw DoExit.");
        foreach (var t in sel)
        {
            // The gate applies only to live targets; a blocked target gets a failure entry, and
            // the loop moves on.
            if (t.Live && !AllowedOnLive(cfg.LiveActions, k))
            {
                res.Add((t.Id, false, $"skipped: {k} on live server is off (LiveActions)"));
                continue;
            }
            try
            {
                // Targets are run one after another, each with a 10000 ms timeout.
                var o = await t.Exec(cmd, 10000);
                res.Add((t.Id, true, SafeLog.Redact((o ?? "").Trim())));
                SafeLog.Write($"[action] {k} on {t.Id}: {cmd} -> ok");
            }
            catch (Exception e)
            {
                // An exception records a failed entry with the redacted message, and the remaining
                // targets still run.
                res.Add((t.Id, false, SafeLog.Redact(e.Message)));
                SafeLog.Write($"[action] {k} on {t.Id}: {cmd} -> {SafeLog.Redact(e.Message)}");
            }
        }
        return res;
    }
}
