using System.Net;
using System.Net.Sockets;
using System.Text;
using BradaBex.Core;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BradaBex.Tests;

/// <summary>Small helpers the tests share.</summary>
public static class Kit
{
    public static byte[] Zip(params (string name, string text)[] files)
    {
        var ms = new MemoryStream();
        using (var z = new System.IO.Compression.ZipArchive(ms, System.IO.Compression.ZipArchiveMode.Create, true))
            foreach (var (n, txt) in files)
                using (var w = new StreamWriter(z.CreateEntry(n).Open())) w.Write(txt);
        return ms.ToArray();
    }

    /// <summary>Runs a window test on the tests' one STA thread with a WinForms message loop, as the program
    /// runs its window: awaits come back to that thread and its timers and events are pumped. (Mono's
    /// WinForms serves one UI thread per process, so all window tests share it.)</summary>
    public static void OnUi(Func<Task> body)
    {
        var done = new TaskCompletionSource<bool>();
        UiContext().Post(async _ =>
        {
            try { await body(); done.SetResult(true); }
            catch (Exception e) { done.SetException(e); }
        }, null);
        try { if (!done.Task.Wait(TimeSpan.FromMinutes(3))) throw new TimeoutException("window test did not finish"); }
        catch (AggregateException a) { System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(a.InnerException!).Throw(); }
    }

    static SynchronizationContext? uiContext;
    static SynchronizationContext UiContext()
    {
        lock (typeof(Kit))
        {
            if (uiContext != null) return uiContext;
            var ready = new ManualResetEventSlim();
            var th = new Thread(() =>
            {
                System.Windows.Forms.WindowsFormsSynchronizationContext.AutoInstall = true;
                uiContext = new System.Windows.Forms.WindowsFormsSynchronizationContext();
                SynchronizationContext.SetSynchronizationContext(uiContext);
                ready.Set();
                System.Windows.Forms.Application.Run();
            }) { IsBackground = true };
            th.SetApartmentState(ApartmentState.STA);
            th.Start();
            ready.Wait();
            return uiContext!;
        }
    }

    // The window's private parts, as the program builds them.
    const System.Reflection.BindingFlags Private = System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance;
    public static object? Get(object o, string name) => o.GetType().GetField(name, Private)!.GetValue(o);
    public static object? Call(object o, string name, params object[] args) =>
        o.GetType().GetMethod(name, Private, null, args.Select(a => a.GetType()).ToArray(), null)!.Invoke(o, args);
    public static IEnumerable<System.Windows.Forms.Control> All(System.Windows.Forms.Control c) =>
        c.Controls.Cast<System.Windows.Forms.Control>().SelectMany(x => new[] { x }.Concat(All(x)));
}

/// <summary>A shown main window that quits as the tray's Exit does (no close prompt, even after a failed
/// assertion), so its watchdog and automation locks go with it.</summary>
public sealed class Shown : IDisposable
{
    public BradaBex.UI.MainForm F { get; }
    public Shown(BradaBex.UI.MainForm f) { F = f; f.Show(); }
    public void Dispose()
    {
        typeof(BradaBex.UI.MainForm).GetField("exitRequested", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!.SetValue(F, true);
        F.Close(); F.Dispose();
        // The program ends with its window; a test process goes on, so the window's timers (its
        // watchdog among them) are stopped here, or they would keep acting on later tests' servers.
        const System.Reflection.BindingFlags any = System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Public;
        var x11 = typeof(System.Windows.Forms.Form).Assembly.GetType("System.Windows.Forms.XplatUIX11");
        var queues = (System.Collections.Hashtable?)x11?.GetField("MessageQueues", any | System.Reflection.BindingFlags.Static)?.GetValue(null);
        foreach (var q in queues?.Values.Cast<object>().ToList() ?? new())
            if (q.GetType().GetField("timer_list", any | System.Reflection.BindingFlags.Instance)?.GetValue(q) is System.Collections.ArrayList timers)
                foreach (var t in timers.Cast<System.Windows.Forms.Timer>().ToList()) t.Enabled = false;
    }
}

/// <summary>A fresh data folder for one test: ManagerConfig.BaseDir points at it until disposed.</summary>
public sealed class TempData : IDisposable
{
    public string Dir { get; } = Path.Combine(Path.GetTempPath(), "diyasa-test-" + Guid.NewGuid().ToString("N"));
    public TempData() { Directory.CreateDirectory(Dir); ManagerConfig.BaseDir = Dir; }
    public string File(string rel, string text)
    {
        var p = Path.Combine(Dir, rel);
        Directory.CreateDirectory(Path.GetDirectoryName(p)!);
        System.IO.File.WriteAllText(p, text);
        return p;
    }
    public void Dispose() { try { Directory.Delete(Dir, true); } catch { } }
}

/// <summary>Minimal Valve RCON peer on 127.0.0.1: password check, then one reply per command.</summary>
public sealed class FakeRcon : IDisposable
{
    readonly TcpListener l = new(IPAddress.Loopback, 0);
    public int Port => ((IPEndPoint)l.LocalEndpoint).Port;
    public List<string> Commands { get; } = new();
    public Func<string, string> Reply = _ => "";
    public FakeRcon(string password)
    {
        l.Start();
        _ = Task.Run(async () =>
        {
            while (true)
            {
                TcpClient c;
                try { c = await l.AcceptTcpClientAsync(); } catch { return; }
                _ = Task.Run(async () =>
                {
                    using (c)
                    try
                    {
                        var s = c.GetStream();
                        while (true)
                        {
                            var (id, type, body) = await Rcon.Recv(s, CancellationToken.None);
                            if (type == 3) { var ok = body == password; await s.WriteAsync(Rcon.Packet(ok ? id : -1, 2, "")); continue; }
                            lock (Commands) Commands.Add(body);
                            var r = Rcon.Packet(id, 0, Reply(body));
                            await s.WriteAsync(r, 0, r.Length);
                        }
                    }
                    catch { }
                });
            }
        });
    }
    public void Dispose() => l.Stop();
}

/// <summary>Serves fixed bodies by path on 127.0.0.1.</summary>
public sealed class FakeHttp : IDisposable
{
    readonly HttpListener h = new();
    public string Base { get; }
    public Dictionary<string, byte[]> Routes { get; } = new();
    public FakeHttp()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0); probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port; probe.Stop();
        Base = $"http://127.0.0.1:{port}";
        h.Prefixes.Add(Base + "/");
        h.Start();
        _ = Task.Run(async () =>
        {
            while (h.IsListening)
            {
                HttpListenerContext ctx;
                try { ctx = await h.GetContextAsync(); } catch { return; }
                var found = Routes.TryGetValue(ctx.Request.Url!.AbsolutePath, out var body);
                ctx.Response.StatusCode = found ? 200 : 404;
                body ??= Encoding.UTF8.GetBytes("not found");
                ctx.Response.ContentLength64 = body.Length;
                ctx.Response.OutputStream.Write(body, 0, body.Length);
                ctx.Response.Close();
            }
        });
    }
    public void Dispose() { try { h.Stop(); } catch { } }
}
