using System;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Launcher;

namespace DefinitelyNotCheats.Tests.Network;

// The other PC of a two-PC test: a real launcher process (the mod keeps static state, so one
// process holds one PC), fed commands on its standard input; what it prints is kept to read.
sealed class OtherPc : IDisposable
{
    readonly Process _p;
    readonly StringBuilder _out = new StringBuilder();

    OtherPc(params string[] args)
    {
        var start = new ProcessStartInfo("dotnet")
        { RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false };
        start.ArgumentList.Add(typeof(Session).Assembly.Location);
        foreach (var a in args) start.ArgumentList.Add(a);
        _p = Process.Start(start);
        // Read on threads of our own: the thread pool of a small machine is slow to lend one.
        foreach (var from in new[] { _p.StandardOutput, _p.StandardError })
            new Thread(() => { string l; while ((l = from.ReadLine()) != null) lock (_out) _out.AppendLine(l); }) { IsBackground = true }.Start();
    }

    public string Output { get { lock (_out) return _out.ToString(); } }
    public int Count(string text) { var o = Output; int n = 0; for (int i = o.IndexOf(text); i >= 0; i = o.IndexOf(text, i + 1)) n++; return n; }
    public void Do(string command) { _p.StandardInput.WriteLine(command); _p.StandardInput.Flush(); }

    // A host on a free port, up and listening; the options for this process to join it.
    public static Options Host(out OtherPc host)
    {
        int port = FreePort();
        host = Started(null, "--port", port.ToString());
        return new Options { Client = true, Port = port };
    }

    // A client of this process's host (`session` runs frames while it joins).
    public static OtherPc Client(Session session) => Started(session, "--client", "--port", session.Options.Port.ToString());

    static OtherPc Started(Session session, params string[] args)
    {
        var pc = new OtherPc(args);
        if (Until(session, () => pc.Output.Contains("Chainloader startup complete"), 30)) return pc;
        pc.Dispose();
        throw new InvalidOperationException("the other PC didn't start: " + pc.Output);
    }

    public static int FreePort()
    {
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        int port = ((IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        return port;
    }

    // Runs this PC's frames (or just waits) until the condition holds, at most `seconds`.
    public static bool Until(Session session, Func<bool> done, float seconds = 10)
    {
        var clock = Stopwatch.StartNew();
        while (!done())
        {
            if (clock.Elapsed.TotalSeconds > seconds) return false;
            if (session != null) session.Step(1); else Thread.Sleep(20);
        }
        return true;
    }

    public void Dispose()
    {
        try
        {
            if (!_p.HasExited) { Do("quit"); if (!_p.WaitForExit(3000)) _p.Kill(true); }
        }
        catch (Exception) { }
        _p.Dispose();
    }
}
