/*
 * Shows the SignalInterference group only when its API, at exactly version 1, resolves, and
 * collapses it to one info row unless the API reports Available. Each row sends the host-scoped
 * "signal" action with either a "burst" name or an "op". On the host, Run turns that into one API
 * call through Do and answers with Do's failure text or a success line.
 */
using System.Collections.Generic;
using DefinitelyNotCheats.Core;

namespace DefinitelyNotCheats
{
    // A menu entry for SignalInterference (host-side: its state lives on the host): force a
    // severity or stop it, fire a burst, arm "fail the next code", and read today's state.
    internal static class SignalMenu
    {
        internal static readonly ModLink Link = new ModLink("SignalInterference.Debug", "SignalInterference", 1, false);
        internal const string Act = "signal";
        private static readonly string[] Bursts =
        {
            "Crackle", "Ghost", "Dropout", "Garble", "MapNoise", "MapFreeze", "Flicker", "Lightning",
        };
        /// <summary>
        /// Order matters: row i sends force(i+1), and Run maps n back to a name with Severities[n -
        /// 1].
        /// </summary>
        private static readonly string[] Severities = { "Mild", "Moderate", "Severe" };

        internal static Node Group()
        {
            if (!Link.Present) return null; // hidden without SignalInterference
            return Node.Group("Signal", Children);
        }

        private static List<Node> Children()
        {
            var nodes = new List<Node>();
            // Checked each time Children runs; an unreadable Available property also counts as not
            // running.
            if (!Link.GetBool("Available"))
            {
                nodes.Add(Node.Info("SignalInterference isn't running as host on this PC"));
                return nodes;
            }
            for (var i = 0; i < Severities.Length; i++)
                nodes.Add(Node.Act("Force " + Severities[i], Act, null, "op", "force" + (i + 1)));
            nodes.Add(Node.Act("Stop", Act, null, "op", "stop"));
            nodes.Add(Node.Act("Fail next code", Act, null, "op", "failcode"));
            nodes.Add(Node.Group("Burst", BurstRows));
            nodes.Add(Node.Group("Today's state", TodayRows, null, "signal-today"));
            return nodes;
        }

        private static List<Node> BurstRows()
        {
            var nodes = new List<Node>();
            for (var i = 0; i < Bursts.Length; i++)
                nodes.Add(Node.Act(Bursts[i], Act, null, "burst", Bursts[i]));
            return nodes;
        }

        // Built when the group opens.
        private static List<Node> TodayRows()
        {
            var nodes = new List<Node>();
            // One info row per line of TodayState; a failed call gives an empty array, which
            // leaves only the placeholder row.
            var lines = Link.Strings("TodayState");
            for (var i = 0; i < lines.Length; i++) nodes.Add(Node.Info(lines[i]));
            if (nodes.Count == 0) nodes.Add(Node.Info("(nothing reported)"));
            return nodes;
        }

        internal static void Register()
        {
            DNC.Register(Act, Scope.Host, Run);
        }

        private static string Run(Ctx c)
        {
            if (!Link.Present) return "SignalInterference isn't installed on the host.";
            // Run repeats the Available check on the host itself, where the action executes.
            if (!Link.GetBool("Available")) return "SignalInterference isn't running as host on this PC";
            var burst = Args.Get(c.Args, "burst", "");
            // A non-empty burst wins, and any op in the same arguments is then ignored.
            if (burst.Length > 0)
            {
                var why = Link.Do("Burst", burst);
                if (why != null) return why + " Bursts need a landed round; Dropout and Garble also need an interference day.";
                return "Signal: " + burst + " burst sent to both PCs.";
            }
            var op = Args.Get(c.Args, "op", "");
            if (op.StartsWith("force"))
            {
                int n;
                // "force" is five characters, so "force2" gives 2; the 1 to 3 check keeps
                // Severities[n - 1] in range.
                if (!int.TryParse(op.Substring(5), out n) || n < 1 || n > 3) return "Signal: unknown severity.";
                var why = Link.Do("Force", n);
                if (why != null) return why;
                var start = StartOfRound.Instance;
                // A missing StartOfRound instance counts as being in orbit, so the message says
                // the severity applies to the next landing.
                var inShip = start == null || start.inShipPhase;
                return "Signal: " + Severities[n - 1] + " interference " + (inShip ? "set for the next landing." : "started.");
            }
            // Do returns null on success, so ?? supplies the confirmation.
            if (op == "stop") return Link.Do("Stop") ?? "Signal: interference stopped.";
            if (op == "failcode") return Link.Do("FailNextCode") ?? "Signal: the next typed code will fail.";
            return "Signal: unknown request.";
        }
    }
}
