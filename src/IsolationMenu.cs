using System;
using System.Collections.Generic;
using DefinitelyNotCheats.Core;
using GameNetcodeStuff;
using UnityEngine;

namespace DefinitelyNotCheats
{
    // A menu entry for Isolation: the horror agent's fear state and scares for the picked target
    // (yourself when nothing is picked), through its public API. With a target picked it asks that
    // target's own PC (running Isolation too); for a client that goes through the host, and the
    // answer comes back. A scare fired on your own PC also suppresses Isolation's automatic
    // effects for a while, so you get a rest.
    internal static class IsolationMenu
    {
        /// <summary>
        /// Isolation's API must report version 1 or newer. This is the only link here that accepts
        /// newer API versions.
        /// </summary>
        internal static readonly ModLink Link = new ModLink("Isolation.Api", "Isolation", 1, true);

        internal const string ActRun = "isolation";     // requester: ask the target's PC (through the host)
        internal const string ActHost = "isolationhost"; // host: forward to the target's PC
        internal const string ActReply = "isolationreply"; // host: the answer coming back
        internal const string FxKind = "isolation";     // remote effect kind

        // Readable names for Isolation's effect keys; keys this list doesn't know are shown as
        // they are.
        private static readonly string[] Known =
        {
            "ItemDrop", "Item drop", "Door", "Door", "WalkieStatic", "Walkie static",
            "LightFlicker", "Light flicker", "FootstepsBehind", "Footsteps behind",
            "FootstepsAhead", "Footsteps ahead", "FriendItem", "Friend's item",
            "FlashlightStutter", "Flashlight stutter", "NameTag", "Name tag",
            "Silhouette", "Silhouette", "NameCall", "Name call",
        };

        internal static string Friendly(string id)
        {
            // Known holds key and label pairs, so the loop steps by two and stops before an
            // unpaired last entry. Matching ignores case, so "itemdrop" also shows as "Item drop".
            for (var i = 0; i + 1 < Known.Length; i += 2)
            {
                if (string.Equals(Known[i], id, StringComparison.OrdinalIgnoreCase)) return Known[i + 1];
            }
            // A null key shows as empty text rather than null.
            return id ?? "";
        }

        internal static Node Group()
        {
            // A null group makes ModMenus.Insert skip this menu entirely.
            if (!Link.Present) return null;
            return Node.Group("Isolation", Children);
        }

        private static PlayerControllerB MenuTarget()
        {
            // ulong.MaxValue in DNC.TargetId means nothing is picked, so everything acts on the
            // local player.
            return DNC.TargetId == ulong.MaxValue ? Game.Local : Game.Target;
        }

        private static List<Node> Children()
        {
            var nodes = new List<Node>();
            var header = Node.Info("");
            // The label is produced through LabelFn, so it follows the current pick instead of
            // being fixed when the tree is built.
            header.LabelFn = HeaderText;
            nodes.Add(header);

            var status = Node.Act("Status", ActRun, null, "op", "status");
            status.LabelFn = StatusText;
            nodes.Add(status);

            nodes.Add(Node.Value("Ignore danger", () => IgnoreDanger ? "on" : "off", _ => IgnoreDanger = !IgnoreDanger));

            // Strings gives an empty array when the call fails, so a broken Effects call shows the
            // notice below instead of throwing.
            var effects = Link.Strings("Effects");
            for (var i = 0; i < effects.Length; i++)
            {
                var k = effects[i];
                if (!string.IsNullOrEmpty(k)) nodes.Add(Node.Act(Friendly(k), ActRun, null, "fx", k));
            }
            // This checks the raw length, so a list holding only empty keys adds neither effect
            // rows nor the notice.
            if (effects.Length == 0) nodes.Add(Node.Info("(Isolation reported no effects)"));

            nodes.Add(Node.Act("Add +25 isolation", ActRun, null, "op", "add"));
            nodes.Add(Node.Act("Reset isolation", ActRun, null, "op", "reset"));
            nodes.Add(Node.Act("Suppress 2 min", ActRun, null, "op", "suppress"));
            return nodes;
        }

        private static string HeaderText()
        {
            try
            {
                var p = MenuTarget();
                // Null here means a target is picked but Game.Target resolved to no one.
                if (p == null) return "On: the picked target (not alive)";
                return "On: " + p.playerUsername + (p == Game.Local ? " (this PC)" : " (their PC)");
            }
            catch
            {
                return "On: ?";
            }
        }

        // Our own PC's state reads directly (refreshed at most twice a second); for someone else
        // the row shows the most recent answer their PC gave.
        private static float _localStatusAt = -10f;
        private static string _lastStatus;
        private static string _lastStatusWho;
        private static string _localStatus;
        private const string StatusPrefix = "Isolation status for ";

        private static string StatusText()
        {
            try
            {
                var p = MenuTarget();
                if (p != null && p == Game.Local)
                {
                    // Reads are throttled to one per 0.5 s. The -10 start makes the first read
                    // happen at once.
                    if (Time.unscaledTime - _localStatusAt > 0.5f)
                    {
                        _localStatusAt = Time.unscaledTime;
                        _localStatus = LocalStatus();
                    }
                    return "Status: " + _localStatus;
                }
                // An answer to an asked status lands in the result line.
                var line = DNC.ResultLine;
                // A line "Isolation status for Ann: level 40, tier 2" gives who "Ann" and status
                // "level 40, tier 2". The first ": " after the prefix ends the name.
                if (line != null && line.StartsWith(StatusPrefix, StringComparison.Ordinal))
                {
                    var colon = line.IndexOf(": ", StatusPrefix.Length, StringComparison.Ordinal);
                    if (colon > 0)
                    {
                        _lastStatusWho = line.Substring(StatusPrefix.Length, colon - StatusPrefix.Length);
                        _lastStatus = line.Substring(colon + 2);
                    }
                }
                // The cached answer shows only while it belongs to the current target by name,
                // even after the result line has moved on.
                if (p != null && _lastStatus != null && _lastStatusWho == p.playerUsername)
                    return "Status: " + _lastStatus + " (press to ask again)";
                return "Status (press to ask their PC)";
            }
            catch
            {
                return "Status";
            }
        }

        // The fear level and intensity tier from Isolation itself.
        private static string LocalStatus()
        {
            object lv, tv;
            // Both properties must read, otherwise the status is "unknown". The level is printed
            // with no decimals, so 42.6 shows as "43".
            if (!Link.TryGet("Level", out lv) || !Link.TryGet("Tier", out tv)) return "unknown";
            var level = Convert.ToSingle(lv).ToString("0");
            var tier = Convert.ToInt32(tv);
            var s = "level " + level + ", tier " + tier;
            if (!Link.GetBool("Available")) s += " (not running: needs a round and a living player)";
            return s;
        }

        internal static void Register()
        {
            DNC.Register(ActRun, Scope.Local, Run);
            DNC.Register(ActHost, Scope.Host, RunOnHost);
            DNC.Register(ActReply, Scope.Host, Reply);
            FxRunner.Kinds[FxKind] = RunKind;
        }

        private static string Run(Ctx c)
        {
            var t = Args.GetInt(c.Args, "t", -1);
            // A picked target that no longer resolves stops here rather than falling back to the
            // local player.
            if (t >= 0 && c.Target == null) return "Isolation: the picked target isn't alive.";
            var target = c.Target != null ? c.Target : Game.Local;
            if (target == null) return "Isolation: not in a game.";
            var op = Args.Get(c.Args, "op", "");
            var fx = Args.Get(c.Args, "fx", "");
            if (target == Game.Local) return RunHere(op, fx, IgnoreDanger, target.playerUsername);
            // Isolation acts on the PC it runs on, so the target's PC is asked and the answer
            // comes back.
            var args = new Dictionary<string, string>();
            args["t"] = t.ToString();
            args["op"] = op;
            args["fx"] = fx;
            // Args are strings, so the flag travels as "1" or "0" and is read back as equal to
            // "1".
            args["ig"] = IgnoreDanger ? "1" : "0";
            // The host sends straight to the target's PC. A client routes through the host, and
            // the answer arrives later in the result line.
            if (Game.IsHost) return Send(target, c.Requester, args);
            Net.SendRun(ActHost, args);
            return "Isolation: asking " + target.playerUsername + "'s PC (through the host)...";
        }

        // Host: forward to the target if it's another player; yourself host acts directly.
        private static string RunOnHost(Ctx c)
        {
            if (c.Target == null) return "Isolation: the picked target isn't alive.";
            // The target is the host itself, so there is nothing to forward.
            if (c.Target == Game.Local)
                return RunHere(Args.Get(c.Args, "op", ""), Args.Get(c.Args, "fx", ""), Args.Get(c.Args, "ig", "0") == "1", c.Target.playerUsername);
            return Send(c.Target, c.Requester, c.Args);
        }

        private static string Send(PlayerControllerB target, ulong requester, Dictionary<string, string> args)
        {
            var a = new Dictionary<string, string>();
            a["op"] = Args.Get(args, "op", "");
            a["fx"] = Args.Get(args, "fx", "");
            a["ig"] = Args.Get(args, "ig", "0");
            // "rq" keeps the original requester, so the answer goes to them and not to a host that
            // only forwarded. "n" carries the name, because on the target's PC the target is the
            // local player.
            a["rq"] = requester.ToString();
            a["n"] = target.playerUsername ?? "";
            // This runs only on the target's PC, as the FxKind effect that RunKind handles there.
            FxRunner.FireOn(PlayerActions.Only(target), FxKind, a);
            return "Isolation: asked " + target.playerUsername + "'s PC...";
        }

        // On the target's PC: do the op and send the answer back to whoever asked.
        private static LocalFx RunKind(Dictionary<string, string> args)
        {
            string msg;
            try
            {
                // An exception becomes a message, so the requester still gets an answer.
                msg = RunHere(Args.Get(args, "op", ""), Args.Get(args, "fx", ""), Args.Get(args, "ig", "0") == "1", Args.Get(args, "n", ""));
            }
            catch (Exception ex)
            {
                msg = "Isolation: failed on " + Args.Get(args, "n", "their") + "'s PC (" + ex.GetType().Name + ").";
            }
            ulong rq;
            // Without a readable requester, no answer is sent.
            if (!ulong.TryParse(Args.Get(args, "rq", ""), out rq)) return null;
            // The host delivers directly. A client sends the answer to the host as an ActReply
            // request, which Reply then delivers.
            if (Game.IsHost)
            {
                Deliver(rq, msg);
                return null;
            }
            var back = new Dictionary<string, string>();
            back["rq"] = rq.ToString();
            back["text"] = msg;
            var encoded = Args.Encode(back);
            Net.SendReq(w =>
            {
                // The write order is kind byte, int, action name, encoded args. It must stay in
                // step with how the host reads DNC.ReqApply requests.
                w.WriteByteSafe(DNC.ReqApply);
                w.WriteValueSafe(0);
                w.WriteValueSafe(ActReply);
                w.WriteValueSafe(encoded);
            });
            return null;
        }

        private static string Reply(Ctx c)
        {
            ulong rq;
            // An unreadable requester drops the answer. The empty return leaves the host's own
            // result line as is.
            if (ulong.TryParse(Args.Get(c.Args, "rq", ""), out rq)) Deliver(rq, Args.Get(c.Args, "text", ""));
            return "";
        }

        private static void Deliver(ulong requester, string text)
        {
            // When the host asked itself, the answer is set locally. Otherwise it goes to that
            // client.
            if (requester == Game.LocalClientId) DNC.SetResult(text);
            else Net.SendResult(requester, 0, text);
        }

        /// <summary>Do the op right here and say how it went, in the words shown in the result line.</summary>
        internal static string RunHere(string op, string fx, bool ignoreDanger, string who)
        {
            if (string.IsNullOrEmpty(who)) who = "this PC";
            if (!Link.Present) return "Isolation isn't installed (or is off) on " + who + "'s PC.";
            object result;
            // A non-empty fx takes priority, and op is ignored.
            if (fx.Length > 0)
            {
                // `ignoreDanger` turns Isolation's danger checks off for this trigger.
                if (!Link.TryCall("Trigger", out result, fx, true, ignoreDanger)) return "Isolation couldn't do that (see the log on " + who + "'s PC).";
                // A null or non-string result counts as fired. A non-empty string is the reason it
                // didn't fire.
                var issue = result as string ?? "";
                var opts = ignoreDanger ? " (danger checks off)" : "";
                return issue.Length == 0
                    ? "Isolation on " + who + ": " + Friendly(fx) + " fired" + opts + "."
                    : "Isolation on " + who + ": " + Friendly(fx) + " didn't fire: " + issue + opts + ".";
            }
            switch (op)
            {
                case "add":
                    // Only "add" checks Available first; reset and suppress call straight through.
                    if (!Link.GetBool("Available")) return "Isolation on " + who + ": not running (needs a round and a living player).";
                    if (!Link.TryCall("AddLevel", out result, 25f)) return "Isolation couldn't do that (see the log).";
                    return "Isolation on " + who + ": +25, now " + LocalStatus() + ".";
                case "reset":
                    // Reset is an AddLevel of -100, not a separate API call.
                    if (!Link.TryCall("AddLevel", out result, -100f)) return "Isolation couldn't do that (see the log).";
                    return "Isolation on " + who + ": reset, now " + LocalStatus() + ".";
                case "suppress":
                    if (!Link.TryCall("Suppress", out result, 120f)) return "Isolation couldn't do that (see the log).";
                    return "Isolation on " + who + ": no automatic effects for 2 min.";
                case "status":
                    // StatusText parses this exact form back out of the result line. Changing the
                    // prefix or the ": " separator breaks the status row for other players.
                    return StatusPrefix + who + ": " + LocalStatus();
                default:
                    return "Isolation: unknown request.";
            }
        }

        /// <summary>
        /// ModMenus.OnSetMenu clears this each time a menu opens.
        /// </summary>
        internal static bool IgnoreDanger;

        // A scare on our own PC: give Isolation itself some rest from automatic effects.
        internal static void OnLocalScare()
        {
            if (!Link.Present) return;
            object ignored;
            // This is a 30-second rest. The outcome is ignored, but a failure still counts toward
            // ModLink's three-in-a-row shutoff.
            Link.TryCall("Suppress", out ignored, 30f);
        }
    }
}
