/*
 * Runs one command over the Valve RCON protocol and parses the player list the server returns.
 * Exec authenticates with request id 1, waits for the matching reply, then sends the command as id
 * 2. A single token bounds the whole exchange.
 */
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;

namespace BradaBex.Core;

public static class Rcon
{
    public static async Task<string> Exec(string host, int port, string pw, string cmd, int timeoutMs = 8000)
    {
        using var cts = new CancellationTokenSource(timeoutMs);
        var ct = cts.Token;
        using var tcp = new TcpClient();
        // Closing the client when the timeout fires makes any pending socket wait fail.
        using var _ = ct.Register(() => tcp.Close());
        await tcp.ConnectAsync(host, port, ct);
        using var s = tcp.GetStream();
        await Send(s, 1, 3, pw ?? "", ct);
        while (true)
        {
            var (rid, rtype, _) = await Recv(s, ct);
            // An auth reply with id -1 means the password was rejected; other packets that arrive
            // before the id-1, type-2 reply are skipped.
            if (rid == -1) throw new Exception("RCON auth failed (check ServerAdminPassword)");
            if (rtype == 2 && rid == 1) break;
        }
        await Send(s, 2, 2, cmd, ct);
        // Only the first response packet's body is returned.
        return (await Recv(s, ct)).body;
    }

    // Build one Valve RCON packet:
    // size (10+body) + id + type + body + two NUL terminators, every int 32-bit LE.
    public static byte[] Packet(int id, int type, string body)
    {
        var b = Encoding.UTF8.GetBytes(body);
        // Body "abc" gives a 17-byte packet with size field 13; the last two bytes stay zero from
        // array creation and act as the terminators.
        var pkt = new byte[14 + b.Length];
        BitConverter.GetBytes(10 + b.Length).CopyTo(pkt, 0);
        BitConverter.GetBytes(id).CopyTo(pkt, 4);
        BitConverter.GetBytes(type).CopyTo(pkt, 8);
        b.CopyTo(pkt, 12);
        return pkt;
    }

    static async Task Send(NetworkStream s, int id, int type, string body, CancellationToken ct) =>
        await s.WriteAsync(Packet(id, type, body), ct);

    public static async Task<(int id, int type, string body)> Recv(NetworkStream s, CancellationToken ct)
    {
        var h = new byte[4]; await s.ReadExactlyAsync(h, ct);
        int len = BitConverter.ToInt32(h);
        // The size covers the id, the type and at least the two terminators, so any value below 10
        // or above a million is rejected.
        if (len < 10 || len > 1000000) throw new Exception("bad packet");
        var p = new byte[len]; await s.ReadExactlyAsync(p, ct);
        return (BitConverter.ToInt32(p, 0), BitConverter.ToInt32(p, 4), Encoding.UTF8.GetString(p, 8, len - 10));
    }

    // Parses a (possibly multi-line) ListPlayers response, one entry per matching line.
    public static List<Player> ParsePlayers(string raw)
    {
        var list = new List<Player>();
        foreach (var ln in (raw ?? "").Split('\n'))
        {
            // "3. Alice, abcdefgh12" gives index 3, name Alice and id abcdefgh12. A line without a
            // trailing id of eight or more characters keeps the rest of the line as the name, with
            // an empty id.
            var m = Regex.Match(ln.Trim(), @"^(\d+)\.\s*(.+?)(?:,\s*([0-9A-Za-z_:-]{8,}))?$");
            if (m.Success && m.Groups[2].Value.Trim().Length > 0)
                list.Add(new Player(int.Parse(m.Groups[1].Value), m.Groups[2].Value.Trim(), m.Groups[3].Value));
        }
        return list;
    }

    public record Player(int Index, string Name, string Id);
}
