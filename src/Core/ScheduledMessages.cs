using System.Text.Json;

namespace BradaBex.Core;

// One entry = one schedule.
public class ScheduledEntry
{
    public string Name { get; set; } = "";
    public bool Enabled { get; set; } = true;
    public string Text { get; set; } = "";            // in-game message to broadcast
    /// <summary>
    /// Used instead of Text when set. Whether it runs is presumably limited by
    /// AllowedCommandPrefixes.
    /// </summary>
    public string Command { get; set; } = "";         // or a literal RCON command
    /// <summary>
    /// Cron, when set, is presumably used in place of the interval.
    /// </summary>
    public int IntervalMinutes { get; set; } = 60;
    public string Cron { get; set; } = "";            // 5-field cron
    /// <summary>
    /// 0 lets the entry run on an empty server, as with the SaveWorld default.
    /// </summary>
    public int MinPlayers { get; set; } = 1;
}

public class ScheduledMessagesConfig
{
    public bool Enabled { get; set; } = false;         // master switch
    public List<string> ServerIds { get; set; } = new();
    public string ChatCommand { get; set; } = "ServerChat";
    public List<string> AllowedCommandPrefixes { get; set; } = new()
        { "SaveWorld", "ServerChat ", "Broadcast ", "ForceUpdateDynamicConfig" };
    /// <summary>
    /// All defaults are disabled, so enabling the master switch alone sends nothing.
    /// </summary>
    public List<ScheduledEntry> Entries { get; set; } = new()
    {
        new() { Name = "Rules reminder", Enabled = false, Text = "Reminder: read the server rules on Discord. Be nice!", IntervalMinutes = 60, MinPlayers = 1 },
        new() { Name = "MOTD", Enabled = false, Text = "Welcome to the server!", Cron = "0 */3 * * *", MinPlayers = 1 },
        new() { Name = "SaveWorld", Enabled = false, Command = "SaveWorld", IntervalMinutes = 30, MinPlayers = 0 },
    };
}

// Last-run timestamps persisted across app restarts.
public class ScheduledMessagesState
{
    private static string P => Path.Combine(ManagerConfig.StateDir, "scheduled-messages.json");
    /// <summary>
    /// Keyed by entry, so runs resume on schedule after a restart instead of all firing at once.
    /// </summary>
    public Dictionary<string, DateTime> LastRun { get; set; } = new();

    public static ScheduledMessagesState Load()
    {
        try { return JsonSerializer.Deserialize<ScheduledMessagesState>(File.ReadAllText(P)) ?? new(); }
        catch { return new(); }
    }
    public void Save()
    {
        Directory.CreateDirectory(ManagerConfig.StateDir);
        File.WriteAllText(P, JsonSerializer.Serialize(this));
    }
}
