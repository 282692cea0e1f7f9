using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using ReaderSim;
using Xunit;
using ZensaLix;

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

    /// <summary>Runs the test with a reader connected to a simulated reader of that model with these tags.</summary>
    public static void WithReader<T>(string model, SimTag[] tags, Func<Simulator, T> open, Action<Simulator, T> test) where T : IRfidReader
    {
        using (Simulator sim = Sim(model, tags))
        {
            T reader = open(sim);
            try
            {
                test(sim, reader);
            }
            finally
            {
                reader.Close();
            }
        }
    }

    /// <summary>The tags in the reader's queue, as "Type ID".</summary>
    public static List<string> Fetched(IRfidReader reader)
    {
        List<string> ids = new List<string>();
        try
        {
            while (true)
            {
                RfidTag tag = reader.FetchNextTag();
                ids.Add(tag.Type + " " + tag.TagId);
            }
        }
        catch (InvalidOperationException)
        {
        }
        return ids;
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
