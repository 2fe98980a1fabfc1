// The start program: does the host's part of starting the mod (stand-in game, moon, BepInEx
// chainloader, Netcode as host or client), then feeds it commands, one a line, from standard
// input or --script FILE. The work itself is in Session, which the tests use too.
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Threading;

namespace Launcher
{
    public static class Program
    {
        const string Usage =
            "usage: dotnet run --project stubs/Launcher -- [--port N] [--client] [--dir FOLDER] [--no-mods] [--no-dnc] [--script FILE]";

        public static int Main(string[] args)
        {
            Options options;
            try { options = Options.Parse(args); }
            catch (ArgumentException e)
            {
                Console.Error.WriteLine("launcher: " + e.Message);
                Console.Error.WriteLine(Usage);
                return 2;
            }
            if (options == null) { Console.WriteLine(Usage); return 0; }

            Session session;
            try { session = Session.Start(options); }
            catch (LaunchException e)
            {
                Console.Error.WriteLine("launcher: " + e.Message);
                return 1;
            }
            Print(session.Output());

            try
            {
                if (options.Script != null) RunScript(session, options.Script);
                else if (session.Networked) RunStdinLive(session);
                else RunStdin(session);
            }
            finally { session.Stop(); }
            return 0;
        }

        static void RunScript(Session session, string file)
        {
            foreach (var line in File.ReadLines(file))
            {
                if (Session.IsBlank(line)) continue;
                Console.WriteLine("> " + line.Trim());
                Print(session.Run(line));
                if (session.Quit) return;
            }
        }

        static void RunStdin(Session session)
        {
            // Echo the command when it comes from a pipe, so the output reads like a transcript.
            bool echo = Console.IsInputRedirected;
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                if (Session.IsBlank(line)) continue;
                if (echo) Console.WriteLine("> " + line.Trim());
                Print(session.Run(line));
                if (session.Quit) return;
            }
        }

        // With another PC on the line, frames keep running while nobody types, so that PC's
        // messages are answered; stdin is read on a background thread.
        static void RunStdinLive(Session session)
        {
            bool echo = Console.IsInputRedirected;
            var lines = new BlockingCollection<string>();
            var reader = new Thread(() =>
            {
                string l;
                while ((l = Console.ReadLine()) != null) lines.Add(l);
                lines.CompleteAdding();
            }) { IsBackground = true };
            reader.Start();
            while (!lines.IsCompleted)
            {
                if (lines.TryTake(out var line, 0))
                {
                    if (Session.IsBlank(line)) continue;
                    if (echo) Console.WriteLine("> " + line.Trim());
                    Print(session.Run(line));
                    if (session.Quit) return;
                    continue;
                }
                session.Step(1);
                Print(session.NewLogLines());
            }
        }

        static void Print(string text)
        {
            if (!string.IsNullOrEmpty(text)) Console.WriteLine(text);
        }
    }

    // The command line.
    public sealed class Options
    {
        public int Port;
        public bool Client;
        public string Dir;
        public bool NoMods;
        public bool NoDnc;
        public string Script;

        // null for --help
        public static Options Parse(string[] args)
        {
            var o = new Options();
            for (int i = 0; i < args.Length; i++)
            {
                string Next()
                {
                    if (i + 1 >= args.Length) throw new ArgumentException(args[i] + " needs a value");
                    return args[++i];
                }
                switch (args[i])
                {
                    case "--port":
                        var p = Next();
                        if (!int.TryParse(p, out o.Port) || o.Port < 1 || o.Port > 65535)
                            throw new ArgumentException("--port wants a number from 1 to 65535, not '" + p + "'");
                        break;
                    case "--client": o.Client = true; break;
                    case "--dir": o.Dir = Next(); break;
                    case "--no-mods": o.NoMods = true; break;
                    case "--no-dnc": o.NoDnc = true; break;
                    case "--script": o.Script = Next(); break;
                    case "-h": case "--help": return null;
                    default: throw new ArgumentException("unknown option '" + args[i] + "'");
                }
            }
            if (o.Client && o.Port == 0) throw new ArgumentException("--client needs --port N (the host's port)");
            if (o.Script != null && !File.Exists(o.Script)) throw new ArgumentException("no script file '" + o.Script + "'");
            return o;
        }
    }

    // A start that can't go on (no host to join, ...): the message is for the user.
    public sealed class LaunchException : Exception
    {
        public LaunchException(string message) : base(message) { }
    }
}
