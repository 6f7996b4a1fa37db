namespace BradaBex.Core;

/// <summary>Operations composed from the supervisor, the updater and the stopped-check.</summary>
public static class ServerOps
{
    /// <summary>Updates the server only while it is stopped; force applies even an unchanged build.</summary>
    public static async Task<(bool ok, string msg)> UpdateIfStopped(Supervisor sup, ManagerConfig cfg, string reason, bool force)
    {
        if (await Cli.StoppedReason(sup.P) is { } why) return (false, "Not updating: " + why);
        return await new Updater(sup, cfg).Apply(reason, force, warn: false);
    }
}
