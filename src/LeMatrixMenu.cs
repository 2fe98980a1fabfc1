/*
 * Builds the LeMatrix group only when its API resolves. Each row sends an "op" argument to the
 * host-scoped action, and on the host Run maps that op to one API call and turns the outcome into
 * the result line. Trigger rows carry the room count inside the op name, and Run parses it back
 * out; the other ops are fixed strings.
 */
using System.Collections.Generic;
using DefinitelyNotCheats.Core;

namespace DefinitelyNotCheats
{
    // A menu entry for LeMatrix: trigger the event for the current landing, restore now
    // (testing) or when unseen, and read its status and survey. This only drives LeMatrix's
    // public API on the host, where its world lives.
    internal static class LeMatrixMenu
    {
        internal static readonly ModLink Link = new ModLink("LeMatrix.Api", "LeMatrix", 1, false);
        internal const string Act = "lematrix";
        private const int SurveyLines = 7;   // what the menu shows of LeMatrix's survey text

        internal static Node Group()
        {
            if (!Link.Present) return null; // hidden without LeMatrix
            return Node.Group("LeMatrix", Children);
        }

        private static List<Node> Children()
        {
            var nodes = new List<Node>();
            // Five rows, with ops "trigger1" to "trigger5"; the number after the prefix is the
            // room count passed to Trigger.
            for (var n = 1; n <= 5; n++)
                nodes.Add(Node.Act("Trigger " + n + (n == 1 ? " room" : " rooms"), Act, CantTrigger, "op", "trigger" + n));
            nodes.Add(Node.Act("Restore when unseen", Act, null, "op", "unseen"));
            nodes.Add(Node.Act("Restore now (testing)", Act, null, "op", "restorenow"));
            nodes.Add(Node.Act("Status", Act, null, "op", "status"));
            nodes.Add(Node.Act("Survey", Act, null, "op", "survey"));
            return nodes;
        }

        private static string CantTrigger()
        {
            // Null means triggering is allowed. While the API's Available property is false or
            // unreadable, this returns the reason text instead.
            if (Link.GetBool("Available")) return null;
            return "LeMatrix can't start one here (host, landed round, interior allowed, not Survey mode)";
        }

        internal static void Register()
        {
            DNC.Register(Act, Scope.Host, Run);
        }

        private static string Run(Ctx c)
        {
            if (!Link.Present) return "LeMatrix isn't installed on the host.";
            var op = Args.Get(c.Args, "op", "");
            if (op.StartsWith("trigger"))
            {
                int n;
                // "trigger" is seven characters, so "trigger3" gives 3; anything that isn't a
                // number after it ends as an unknown request.
                if (!int.TryParse(op.Substring(7), out n)) return "LeMatrix: unknown request.";
                object result;
                if (!Link.TryCall("Trigger", out result, n)) return "LeMatrix couldn't do that (see the log).";
                if (result is bool && (bool)result)
                    return "LeMatrix: event started with " + n + (n == 1 ? " room" : " rooms") + ".";
                // Any result other than a boolean true counts as a refusal, and the last Status
                // line then serves as the reason.
                var why = Link.Strings("Status");
                return "LeMatrix: trigger refused. " + (why.Length > 0 ? why[why.Length - 1] : "(no reason given)");
            }
            if (op == "unseen")
                return Link.Do("RestoreWhenUnseen") ?? "LeMatrix: restore timers ended; rooms change back once nobody is in them or can see them.";
            if (op == "restorenow")
                return Link.Do("RestoreImmediately") ?? "LeMatrix: everything restored now.";
            if (op == "status") return Lines(Link.Strings("Status"), int.MaxValue, null);
            if (op == "survey") return Lines(Link.Strings("Survey"), SurveyLines, "(full survey in the host log)");
            return "LeMatrix: unknown request.";
        }

        /// <summary>
        /// Joins at most max lines with newlines and appends more as a final line whenever it is
        /// non-null, even when nothing was cut. Status passes int.MaxValue, so all of its lines
        /// show.
        /// </summary>
        private static string Lines(string[] lines, int max, string more)
        {
            if (lines.Length == 0) return "LeMatrix: (nothing reported)";
            var sb = new System.Text.StringBuilder();
            var stop = lines.Length < max ? lines.Length : max;
            for (var i = 0; i < stop; i++)
            {
                if (i > 0) sb.Append('\n');
                sb.Append(lines[i]);
            }
            if (more != null) sb.Append('\n').Append(more);
            return sb.ToString();
        }
    }
}
