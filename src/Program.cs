using System.Runtime.InteropServices;
using System.Windows.Forms;
using BradaBex.Core;
using BradaBex.UI;

namespace BradaBex;

internal static class Program
{
    /// <summary>Attach to the parent console so CLI output still works in a WinExe build.</summary>
    [DllImport("kernel32.dll")]
    private static extern bool AttachConsole(int pid);

    [STAThread]
    private static int Main(string[] args)
    {
        // Optional shared data root; see --data-dir in --help.
        args = Product.ApplyDataDir(args);
        // CLI mode for scripts/Cron.
        if (Cli.IsCli(args))
        {
            // Attach to the console of the process that launched us; -1 means the parent. In a
            // GUI-subsystem build this is the only way a script sees stdout.
            if (OperatingSystem.IsWindows()) AttachConsole(-1);

            // --watch / --web stream output as they happen instead of buffering to the end.
            if (args[0].Equals("--watch", StringComparison.OrdinalIgnoreCase)
                || args[0].Equals("--web", StringComparison.OrdinalIgnoreCase)
                || args[0].Equals("--web-setpass", StringComparison.OrdinalIgnoreCase))
            {
                // AutoFlush so each line reaches the caller as soon as it is written; these modes
                // can run for a long time.
                var live = new StreamWriter(Console.OpenStandardOutput()) { AutoFlush = true };
                return Cli.Run(args, live).GetAwaiter().GetResult();
            }

            // Other commands collect all output first so it can go to both the file and stdout in
            // one piece.
            var sw = new StringWriter();
            int code = Cli.Run(args, sw).GetAwaiter().GetResult();

            // Also write a file: last-cli.txt gives a fallback regardless of how stdout is wired.
            try { File.WriteAllText(Path.Combine(ManagerConfig.BaseDir, "last-cli.txt"), sw.ToString()); } catch { }
            // Write failures are swallowed; the file written above still holds the same text.
            try { new StreamWriter(Console.OpenStandardOutput()) { AutoFlush = true }.Write(sw.ToString()); } catch { }
            return code;
        }

        // Only one GUI instance per user session; CLI runs return earlier and are never blocked by
        // this.
        using var mutex = new Mutex(true, "Local\\DiyAsaServerManagerGui", out var created);
        if (!created)
        {
            MessageBox.Show("DIY ASA Server Manager is already open.");
            return 0;
        }
        ApplicationConfiguration.Initialize();
        // The wizard runs when there is no config or the config has no servers. Cancelling it
        // exits without opening the main window.
        if (!File.Exists(ManagerConfig.CfgPath) || ManagerConfig.Load().Servers.Count == 0)
        {
            using var wizard = new FirstRunWizard();
            if (wizard.ShowDialog() != DialogResult.OK) return 0;
        }
        Application.Run(new MainForm());
        return 0;
    }
}

/// <summary>Minimal ApplicationConfiguration shim for .NET 8 WinForms.</summary>
internal static class ApplicationConfiguration
{
    public static void Initialize()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
    }
}
