/*
 * VPN watching is inert here. IsLeader always returns false, the ticks return at once, and the
 * status line says the feature is not included.
 */
namespace BradaBex.Core;

public class VpnWatchConfig
{
    public bool Enabled { get; set; }
    public string LeaderServerId { get; set; } = "";
}

public sealed class VpnWatcher
{
    public static bool IsLeader(VpnWatchConfig c, string serverId, bool isPrimary) => false;
    public VpnWatcher(ManagerConfig c, Supervisor s) { }

    public void LeaderTickBackground() { }

    public Task OwnerTick(Func<bool>? otherBusy = null) => Task.CompletedTask;
}

public class VpnWatchStatus
{
    public static string Line(VpnWatchConfig c, DateTime now) => "VPN watch is not included in this edition.";
}
