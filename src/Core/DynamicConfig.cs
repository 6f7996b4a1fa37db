using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace BradaBex.Core
{
    // Settings for live rate profiles in ARK's DynamicConfig.ini: named profiles of
    // multiplier keys, switched on a cron schedule, with an RCON command that makes
    // running servers pick up the change.
    public class DynamicConfigConfig
    {
        public bool Enabled { get; set; }
        // Listen address; 127.0.0.1 by default.
        public string BindAddress { get; set; } = "127.0.0.1";
        public int Port { get; set; } = 8701;
        // Empty = applies to every server. Otherwise restrict to these managed-server ids.
        public List<string> ServerIds { get; set; } = new List<string>();
        // One set of multiplier keys per named profile.
        public Dictionary<string, Dictionary<string, string>> Profiles { get; set; } = new Dictionary<string, Dictionary<string, string>>
        {
            ["default"] = new Dictionary<string, string>
            {
                ["XPMultiplier"] = "1.0",
                ["TamingSpeedMultiplier"] = "1.0",
                ["HarvestAmountMultiplier"] = "1.0",
                ["BabyMatureSpeedMultiplier"] = "1.0",
                ["MatingIntervalMultiplier"] = "1.0",
                ["EggHatchSpeedMultiplier"] = "1.0",
            },
            ["weekend"] = new Dictionary<string, string>
            {
                ["XPMultiplier"] = "2.0",
                ["TamingSpeedMultiplier"] = "2.0",
                ["HarvestAmountMultiplier"] = "2.0",
                ["BabyMatureSpeedMultiplier"] = "2.0",
                ["MatingIntervalMultiplier"] = "0.5",
                ["EggHatchSpeedMultiplier"] = "2.0",
            },
        };
        // Local-time profile switches (cron minute hour dom mon dow).
        public List<DynamicSwitch> Schedule { get; set; } = new List<DynamicSwitch>
        {
            new DynamicSwitch { Name = "Weekend rates on (Fri 18:00)", Cron = "0 18 * * 5", Profile = "weekend" },
            new DynamicSwitch { Name = "Weekend rates off (Mon 06:00)", Cron = "0 6 * * 1", Profile = "default" },
        };
        public string DefaultProfile { get; set; } = "default";
        // RCON command sent after each rewrite so running servers apply the change.
        public string ForceCommand { get; set; } = "ForceUpdateDynamicConfig";
        public bool SendForceUpdate { get; set; } = true;
        /// <summary>
        /// A valid LORVETO_DYNCFG_PORT environment value from 1 to 65535 overrides the configured
        /// port; otherwise the configured port is used.
        /// </summary>
        public static int EffectivePort(DynamicConfigConfig c)
        {
            // Example: "0", "70000" or "abc" all fall back to c.Port.
            return !int.TryParse(Environment.GetEnvironmentVariable("LORVETO_DYNCFG_PORT"), out var p) || p <= 0 || p >= 65536 ? c.Port : p;
        }
    }

    public class DynamicSwitch
    {
        public string Name { get; set; } = "";
        public string Cron { get; set; } = "";
        public string Profile { get; set; } = "default";
        // Empty = every targeted server.
        public List<string> ServerIds { get; set; } = new List<string>();
        /// <summary>
        /// Defaults to false, so a switch added without setting it stays off.
        /// </summary>
        public bool Enabled { get; set; }
    }

    // Persisted across manager restarts: which profile each server runs, pending
    // reverts of manual pins, and when the schedule was last evaluated.
    public class DynamicConfigState
    {
        /// <summary>
        /// Keyed by server id, case-insensitive, matching how ids are compared elsewhere.
        /// </summary>
        public Dictionary<string, string> Active { get; set; } =
            new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // When a manual pin reverts, per server.
        public Dictionary<string, System.DateTime> RevertAt { get; set; } =
            new Dictionary<string, System.DateTime>(StringComparer.OrdinalIgnoreCase);
        // Profile to restore when RevertAt expires.
        public Dictionary<string, string> RevertTo { get; set; } =
            new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        public List<string> History { get; set; } = new List<string>();
        public System.DateTime? LastScheduleCheck { get; set; }
        private static string P
        {
            get { return System.IO.Path.Combine(ManagerConfig.StateDir, "dynamicconfig.json"); }
        }

        public static DynamicConfigState Load()
        {
            try
            {
                DynamicConfigState s = System.Text.Json.JsonSerializer.Deserialize<DynamicConfigState>(
                    System.IO.File.ReadAllText(P)) ?? new DynamicConfigState();
                // JSON deserialization builds dictionaries with the default comparer, so they are
                // rebuilt case-insensitive.
                s.Active = new Dictionary<string, string>(s.Active, StringComparer.OrdinalIgnoreCase);
                s.RevertAt = new Dictionary<string, System.DateTime>(s.RevertAt, StringComparer.OrdinalIgnoreCase);
                s.RevertTo = new Dictionary<string, string>(s.RevertTo, StringComparer.OrdinalIgnoreCase);
                return s;
            }
            catch { return new DynamicConfigState(); }
        }

        public void Save()
        {
            Directory.CreateDirectory(ManagerConfig.StateDir);
            if (History.Count > 200)
            {
                // Only the newest 200 entries are kept, and the trimming happens only on save.
                History = History.Skip(History.Count - 200).ToList(); // keep newest 200 events
            }
            string tmp = P + ".tmp";
            // The file is written to a temp file and then moved over the original, so a failed
            // write leaves the old file in place.
            File.WriteAllText(tmp, System.Text.Json.JsonSerializer.Serialize(this));
            File.Move(tmp, P, true);
        }
    }
}
