/*
 * Performance logging is inert here. The config defaults to disabled, and the logger reports
 * "off", does nothing and writes an empty result.
 */
namespace BradaBex.Core;

public class PerfLogConfig { public bool Enabled { get; set; } = false; }

public class PerfLogger : IDisposable
{
    public string LastStatus { get; set; } = "off";
    public PerfLogger(ManagerConfig c) { }
    public void Start() { }

    public Task<string> WriteOnce(bool force = false) => Task.FromResult("");

    public void Dispose() { }
}
