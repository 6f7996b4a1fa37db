namespace BradaBex.Core
{
    public class StatusInfo
    {
        public string Id { get; set; }
        public SrvState State { get; set; }
        public int? Pid { get; set; }
        public bool RconListening { get; set; }
        public bool RconOk { get; set; }
        public int? Players { get; set; }
        public double? UptimeMin { get; set; }
        public double? RamMB { get; set; }
        public bool WantRunning { get; set; }
        public bool AutoRestart { get; set; }
        public bool RconAuthFailed { get; set; }   // alive process but RCON password rejected
        public double? CpuPct { get; set; }
        public bool StartupStuck { get; set; }    // process up but startup appears stalled
        /// <summary>
        /// Minutes since the launch attempt, null when no start is believed pending.
        /// </summary>
        public double? StartingMin { get; set; }  // age of the launch attempt we believe is still starting
        public bool Vanilla { get; set; }         // launched via the vanilla fallback - no AsaApi/plugins
        /// <summary>
        /// The process was found running without a start from this manager.
        /// </summary>
        public bool ExternalStart { get; set; }   // observed from an external start
        public bool Joinable { get; set; }
        /// <summary>
        /// Free text naming the check that set Joinable; null when none applies.
        /// </summary>
        public string? JoinableSource { get; set; }
        public string Message { get; set; } = "";   // human-readable diagnosis line
    }
}
