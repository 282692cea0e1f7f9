using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using ReaderSim;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// Starts simulated readers, each on its own loopback address (the readers' mutexes are named
/// after the address), and bridges them to ptys with socat.
/// </summary>
static class Helpers
{
    static int _next;

    public static Simulator Sim(string model, params SimTag[] tags)
    {
        string ip = "127.0.0." + (2 + Interlocked.Increment(ref _next) % 250);
        return new Simulator(model, ip, 0, tags.Length > 0 ? tags : null);
    }

    /// <summary>Waits until the condition holds, at most five seconds.</summary>
    public static void WaitFor(Func<bool> condition)
    {
        Stopwatch watch = Stopwatch.StartNew();
        while (!condition())
        {
            Assert.True(watch.ElapsedMilliseconds < 5000, "condition not met in time");
            Thread.Sleep(20);
        }
    }

    /// <summary>
    /// socat pty,raw,echo=0,link=path tcp:ip:port; the link is there when this returns.
    /// </summary>
    public static Process Pty(Simulator sim, string path)
    {
        Process socat = Process.Start(new ProcessStartInfo("socat", "pty,raw,echo=0,link=" + path + " tcp:" + sim.Address + ":" + sim.Port) { UseShellExecute = false });
        WaitFor(() => File.Exists(path));
        return socat;
    }

    public static void Stop(Process process)
    {
        try { process.Kill(); process.WaitForExit(); }
        catch { }
    }
}
