using System;
using System.IO;
using System.Text.RegularExpressions;

namespace BradaBex.Core;

/// <summary>
/// Small binary reader for the UE4 UProperty blocks that matter for .arkprofile/.arktribe:
/// tag = FString name, FString type, int64 data size, byte flags, then the value.
/// We search whole-file for known property names and
/// decode the StrProperty/Int*/UInt64 values that follow.
/// </summary>
public static class ArkProfileParser
{
    /// <summary>
    /// Matches a bare 32-character hex id, used both for the file-name fallback and for hex strings
    /// found near the net id.
    /// </summary>
    static readonly Regex Hex32 = new("^[0-9a-fA-F]{32}$");

    public class Result
    {
        public string? PlayerDataId, EosId, PlayerName, CharacterName, TribeId, TribeName;
        public int? Level;
        public string Status = "filename-only";
    }

    /// <summary>
    /// Never throws: any failure while scanning leaves Status at "filename-only", and the EOS id
    /// can still come from a 32-hex file name.
    /// </summary>
    public static Result Parse(byte[] d, string fileName)
    {
        var r = new Result();
        var stem = Path.GetFileNameWithoutExtension(fileName ?? "");
        try
        {
            // Tribe files only get name and id; Status is "parsed" as soon as a tribe name is
            // found.
            if ((fileName ?? "").EndsWith(".arktribe", StringComparison.OrdinalIgnoreCase))
            {
                r.TribeName = Str(d, "TribeName");
                r.TribeId   = Num(d, "TribeID")?.ToString();
                r.Status    = r.TribeName != null ? "parsed" : "filename-only";
                return r;
            }
            r.PlayerName      = Str(d, "PlayerName");
            r.CharacterName   = Str(d, "PlayerCharacterName");
            r.PlayerDataId    = Num(d, "PlayerDataID")?.ToString();
            // Both spellings are tried because the casing of this property name differs between
            // files.
            r.TribeId         = (Num(d, "TribeId") ?? Num(d, "TribeID"))?.ToString();
            r.EosId           = UniqueId(d);
            var lvl           = Num(d, "CharacterStatusComponent_ExtraCharacterLevel");
            // Treat values >=10000 as bogus; fall back to level 1 only when a real character node exists.
            if (lvl is < 10_000) r.Level = (int)lvl + 1;
            else if (r.CharacterName != null && HasName(d, "MyPersistentCharacterStats")) r.Level = 1;
            // Status counts four fields: three or more found gives "parsed", one or two gives
            // "partial", none gives "filename-only".
            int score = new object?[] { r.CharacterName, r.PlayerDataId, r.EosId, r.Level }.Count(x => x != null);
            r.Status = score >= 3 ? "parsed" : score > 0 ? "partial" : "filename-only";
        }
        catch
        {
            r.Status = "filename-only";
        }
        // Runs after the catch, so even a file that failed to scan gets an EOS id from a name like
        // 32 hex digits.
        if (r.EosId == null && Hex32.IsMatch(stem)) r.EosId = stem.ToLowerInvariant();
        return r;
    }

    // ---------- FString / property tag scanning ----------
    static byte[] FStr(string s)
    {
        var b = System.Text.Encoding.ASCII.GetBytes(s);
        // Builds the on-disk FString form of s: int32 length including the terminator, then the
        // bytes, then a zero. For "Abc" that is the length 4, then 'A','b','c',0: 8 bytes in all.
        var o = new byte[b.Length + 5];
        BitConverter.GetBytes(b.Length + 1).CopyTo(o, 0);
        b.CopyTo(o, 4);
        return o;
    }
    static int IndexOf(byte[] d, byte[] p, int start = 0)
    {
        // The bound keeps d[i + j] in range, so a pattern longer than d returns -1 without reading
        // past the end.
        for (int i = Math.Max(0, start); i <= d.Length - p.Length; i++)
            if (d[i] == p[0])
            {
                int j = 1; while (j < p.Length && d[i + j] == p[j]) j++;
                if (j == p.Length) return i;
            }
        return -1;
    }
    static bool HasName(byte[] d, string name) => IndexOf(d, FStr(name)) >= 0;

    /// <summary>FString: int32 length (negative = UTF-16, len counts code units incl. null)</summary>
    public static bool TryFString(byte[] d, int pos, out string? s, out int end)
    {
        s = null; end = pos;
        // Requires the 4-byte length prefix to be in range; length 0 is an empty string with no
        // terminator.
        if (pos < 0 || pos + 4 > d.Length) return false;
        int len = BitConverter.ToInt32(d, pos);
        if (len == 0) { s = ""; end = pos + 4; return true; }
        // A positive length counts single bytes including the null, so the byte at pos+3+len must
        // be 0. The 8192 cap rejects random bytes that only look like a length.
        if (len > 0 && len <= 8192 && pos + 4 + len <= d.Length && d[pos + 3 + len] == 0)
        {
            s = System.Text.Encoding.Latin1.GetString(d, pos + 4, len - 1);
            end = pos + 4 + len;
            return true;
        }
        // A negative length counts UTF-16 code units. For -3 that is 6 bytes after the prefix, and
        // the last two must both be zero.
        if (len < 0 && -len <= 8192 && pos + 4 - 2 * len <= d.Length)
        {
            int n = -len;
            if (d[pos + 2 + 2 * n] == 0 && d[pos + 3 + 2 * n] == 0)
            {
                s = System.Text.Encoding.Unicode.GetString(d, pos + 4, 2 * (n - 1));
                end = pos + 4 + 2 * n;
                return true;
            }
        }
        return false;
    }

    /// <summary>Find `name` + `type`; returns (size, dataStart) after skipping the flags byte and optional enum FName.</summary>
    static System.Collections.Generic.IEnumerable<(string type, int size, int data)> Tags(byte[] d, string name)
    {
        var pat = FStr(name);
        var at = 0;
        // Every occurrence of the name is tried, because the same bytes can appear in values too.
        // After each one the scan resumes just past the name's FString.
        while ((at = IndexOf(d, pat, at)) >= 0)
        {
            int p = at + pat.Length;
            if (TryFString(d, p, out var type, out int t) && type!.EndsWith("Property") && t + 8 <= d.Length)
            {
                // ArrayProperty: element type then element count
                if (BitConverter.ToInt32(d, t) == 0 && t + 9 <= d.Length)
                {
                    int count = BitConverter.ToInt32(d, t + 4);
                    if (count >= 0 && count <= d.Length) yield return (type, count, t + 9);
                }
                int size = BitConverter.ToInt32(d, t);
                if (size >= 0 && size <= d.Length)
                {
                    int v = t + 8; // int64 size + 1 flags byte
                    // EnumProperty has an extra FName before the value
                    if (v < d.Length && d[v] == 0) { yield return (type, size, v + 1); }
                    yield return (type, size, v);
                }
            }
            at = p;
        }
    }

    public static string? Str(byte[] d, string name)
    {
        foreach (var (type, size, data) in Tags(d, name))
            if (type == "StrProperty" && TryFString(d, data, out var s, out int end) && end - data == size && s!.Length > 0)
                return s;
        return null;
    }

    public static ulong? Num(byte[] d, string name)
    {
        foreach (var (type, size, data) in Tags(d, name))
        {
            int sz = type switch { "UInt64Property" or "Int64Property" => 8, "IntProperty" or "UInt32Property" => 4,
                                   "UInt16Property" or "Int16Property" => 2, _ => -1 };
            // The declared size must equal the type's width. Values narrower than 8 bytes are
            // widened, so negative Int16/Int32 values come back as large unsigned numbers.
            if (sz > 0 && size == sz && data + sz <= d.Length)
                return sz == 8 ? BitConverter.ToUInt64(d, data) : sz == 4 ? BitConverter.ToUInt32(d, data) : BitConverter.ToUInt16(d, data);
        }
        return null;
    }

    /// <summary>UniqueNetId for EOS is stored as FString "RedpointEOS" followed by [size=16, bytes...].</summary>
    static string? UniqueId(byte[] d)
    {
        int idIdx = IndexOf(d, System.Text.Encoding.ASCII.GetBytes("UniqueNetIdRepl"));
        if (idIdx < 0) return null;
        int typeStr = IndexOf(d, FStr("RedpointEOS"), idIdx);
        // The type string must follow within 200 bytes of the marker, so it is not taken from an
        // unrelated place later in the file.
        if (typeStr > 0 && typeStr - idIdx < 200)
        {
            // The value starts right after the 16-byte "RedpointEOS" FString and must begin with a
            // length byte of 16. The next 16 bytes become 32 lowercase hex digits.
            int len = typeStr + 16; // "RedpointEOS\0" length is 12, +4 prefix = 16
            if (len + 17 <= d.Length && d[len] == 16)
                return Convert.ToHexString(d, len + 1, 16).ToLowerInvariant();
        }
        // fallback: first valid 32-hex FString nearby
        for (int p = idIdx + 15; p < Math.Min(d.Length - 4, idIdx + 160); p++)
            if (TryFString(d, p, out var s, out _) && Hex32.IsMatch(s!))
                return s!.ToLowerInvariant();
        return null;
    }
}
