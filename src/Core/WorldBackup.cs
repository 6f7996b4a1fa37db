/*
 * Holds world backup settings (store directory, interval, retention spans, server list, restore
 * and rolling-backup options) and a record describing one backup zip by server, time, tag, path
 * and size.
 */
using System.IO;

namespace BradaBex.Core;

public class WorldBackupConfig
{
    public bool Enabled { get; set; } = true;
    public string StoreDir { get; set; } = Path.Combine(ManagerConfig.BaseDir, "WorldBackups");
    /// <summary>
    /// 360 minutes is one backup every six hours.
    /// </summary>
    public int IntervalMinutes { get; set; } = 360;
    public int KeepAllDays { get; set; } = 3;
    public int KeepDailyDays { get; set; } = 30;
    public int KeepHourlyDays { get; set; }
    public bool BeforeRestart { get; set; } = true;
    public List<string> ServerIds { get; set; } = new();
    public bool RestoreEnabled { get; set; } = true;
    public bool IncludeRollingArkBackups { get; set; } = false;
    public int RetentionKeepLast { get; set; } = 0;
    public int RetentionMaxAgeDays { get; set; } = 0;
}

public record WorldZip(string Server, DateTime Time, string Tag, string Path, long Size);
