using System.Diagnostics;

namespace BradaBex.Core;

/// <summary>Starts the server process for Supervisor.Start, exactly as the ProcessStartInfo says
/// (the caller sets the working directory and UseShellExecute). Null = started without a pid.</summary>
public static class ServerLauncher
{
    public static Process? Launch(ProcessStartInfo psi) => Process.Start(psi);
}
