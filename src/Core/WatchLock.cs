using System.Collections.Concurrent;
using System.IO.Compression;
using System.Threading;

namespace BradaBex.Core;

/// Singleton enforcement: a Windows named Mutex keyed on the server id. A second instance
/// watching the same server fails to acquire the mutex - no duelling watchdogs.
public sealed class WatchLock : IDisposable
{
    readonly System.Threading.Mutex m;
    public bool Owned { get; private set; }
    public string Name { get; }

    public WatchLock(string id)
    {
        Name = Cli.WatchMutex(id);
        m = new System.Threading.Mutex(initiallyOwned: false, name: Name);
    }

    public bool TryAcquire()
    {
        if (Owned) return true;
        // An abandoned mutex, left by a crashed holder, is still owned by this thread, so it
        // counts as acquired.
        try { Owned = m.WaitOne(0); } catch (AbandonedMutexException) { Owned = true; }
        return Owned;
    }

    public void Dispose()
    {
        // Release errors are ignored so that the handle is always disposed.
        if (Owned) { try { m.ReleaseMutex(); } catch { } Owned = false; }
        m.Dispose();
    }
}

/// Machine-wide automation lock: the constructor makes a non-blocking first attempt, so a
/// caller can see at once whether it holds the lock. The mutex is acquired and released on
/// a private owner thread, because a mutex must be released by the thread that acquired it.
public sealed class GlobalAutomationLock : IDisposable
{
    public static string DefaultName = @"Global\BradaBex_automation";
    // Lock and release happen on the SAME THREAD: releasing a mutex from a thread other than
    // the acquirer throws.
    readonly Thread th;
    volatile bool owned;
    public bool Owned => owned;
    public string Name { get; }
    readonly ManualResetEventSlim stop = new(false);

    public GlobalAutomationLock(string name = null)
    {
        Name = name ?? DefaultName;
        var ready = new ManualResetEventSlim(false);
        th = new Thread(() =>
        {
            using var mx = new System.Threading.Mutex(false, Name);
            bool first = true;
            while (!stop.IsSet)
            {
                // After the first non-blocking try, the thread keeps retrying every 2s in the
                // background until it acquires the lock or is stopped.
                try { if (mx.WaitOne(first ? 0 : 2000)) owned = true; } catch (AbandonedMutexException) { owned = true; }
                if (first) { first = false; ready.Set(); }
                // Once owned, the thread holds the mutex until Dispose sets stop, then releases it
                // on this same thread.
                if (owned) { stop.Wait(); try { mx.ReleaseMutex(); } catch { } owned = false; return; }
            }
            // This wakes the constructor when stop is set before the first attempt has finished.
            ready.Set();
        }) { IsBackground = true, Name = "lorveto-global-lock" };
        th.Start();
        // Owned shows only the result of the first attempt; it may become true later if a retry
        // succeeds.
        ready.Wait(5000); // the first attempt decides before any work runs
    }
    public void Dispose() { stop.Set(); try { th.Join(5000); } catch { } }
}
