using System;
using System.Collections.Generic;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;

namespace DefinitelyNotCheats
{
    // Who may use DNC in a lobby the host runs. The host decides; every request is checked in one place before it runs.
    //
    //   host owns:   AllowedUsers (the host's config; a client's own value counts for nothing), every request's verdict
    //                and where it's sent
    //   client owns: asking "may I?", ending its own effects when the host says no, locking its own menu,
    //                refusing to send anything the host didn't approve
    internal static class Access
    {
        /// <summary>
        /// Together with Key this names the config entry; renaming either makes existing configs
        /// fall back to the default value.
        /// </summary>
        internal const string Section = "Access";
        internal const string Key     = "AllowedUsers";

        // What anything sent to or for someone who isn't allowed gets back.
        internal const string Refusal = "DNC isn't allowed in this lobby.";

        /// <summary>
        /// A client that is still Asking queries every 2 s. Once it is locked as NoHostDnc or
        /// OldHostDnc it queries every 5 s, so a late or changed answer still reaches it.
        /// </summary>
        const float QueryEveryAsking = 2f;     // seconds between questions while waiting for the first answer
        const float QueryEveryLocked = 5f;     // seconds between questions while locked
        /// <summary>
        /// This is counted from _sessionAt, while OldDncAfter is counted from _hostDncSeenAt.
        /// Example: joined at t=0 and the host's DNC was seen at t=3, so OldHostDnc comes after
        /// t=13.
        /// </summary>
        const float NoDncAfter       = 12f;    // no sign of the host's DNC after this long: the host has none
        const float OldDncAfter      = 10f;    // the host has DNC but hasn't answered after this long: an older build
        const float HostPushEvery    = 1f;     // how often the host checks every client's verdict
        /// <summary>
        /// This is counted from the client's _firstSeen time and only delays a ReasonNoSteamId
        /// refusal.
        /// </summary>
        const float SteamIdGrace     = 6f;     // how long the host waits for a new client's SteamID before refusing it
        /// <summary>
        /// This value sits outside AccessProto's reasons. Only the host's own log line uses it; no
        /// verdict ever carries it.
        /// </summary>
        const byte  ReasonLocalOnly  = 200;    // an allowed player asked the host to run an action that only runs on its own PC

        // The host's config, bound once in Plugin.Awake, and the list parsed from it.
        static BepInEx.Configuration.ConfigEntry<string> _cfg;
        /// <summary>
        /// Any check made before Init runs uses the default, which is host-only.
        /// </summary>
        internal static AccessList List = AccessRules.Parse(AccessRules.DefaultValue);

        // THIS client's own standing. Not a list: one value, one truth.
        internal static ClientAccess State = ClientAccess.Offline;
        /// <summary>
        /// This pairs with State. SetState compares both, so a new refusal reason alone still
        /// updates the menu text.
        /// </summary>
        static byte          _reason;

        static object        _session;                        // the NetworkManager's messenger the state is about. A new object = a new lobby.
        static float         _sessionAt;                      // when that lobby started: how long to wait for a sign of the host's DNC
        /// <summary>
        /// -100 makes the first query go out at once.
        /// </summary>
        static float         _lastQuery = -100f;
        /// <summary>
        /// -1 means the host's DNC hasn't been seen in this session yet.
        /// </summary>
        static float         _hostDncSeenAt = -1f;
        /// <summary>
        /// This tracks the last lock applied to the menu, so RefreshMenu runs only when the lock
        /// flips.
        /// </summary>
        static bool          _menuLocked;
        /// <summary>
        /// This is kept apart from _session so the host's per-client memory resets on its own lobby
        /// change.
        /// </summary>
        static object        _hostSession;                    // the host's own copy of the session it last pushed verdicts for

        internal static void Init(BepInEx.BaseUnityPlugin plugin)
        {
            try
            {
                _cfg = plugin.Config.Bind(Section, Key, AccessRules.DefaultValue,
                    "Who may use DNC in a lobby YOU host. Only the host's value counts; a client's own value is ignored.\n" +
                    "host = only you (the host).\n" +
                    "everyone = every player who has DNC.\n" +
                    "Or a comma-separated list of SteamID64s (17-digit numbers starting 7656..., from the player's Steam profile URL or steamid.io), e.g. 76561198000000001, 76561198000000002. " +
                    "The host is always allowed.\n" +
                    "Players who aren't allowed only see DNC's Settings, and anything they try is refused by the host. Changes apply straight away, also in a running lobby.");
                // Apply runs before the subscription, so the first parse happens exactly once
                // here.
                Apply();
                _cfg.SettingChanged += OnSettingChanged;
            }
            catch (Exception e)
            {
                // A config that won't read is not a reason to open the door: fall back to the default.
                List = AccessRules.Parse(AccessRules.DefaultValue);
                Plugin.Log.LogWarning("DNC: couldn't read [" + Section + "] " + Key + " (" + e.Message + "); only the host can use DNC.");
            }
        }

        static void OnSettingChanged(object sender, EventArgs e)
        {
            // Setting this to 0 makes the next HostTick push at once instead of waiting up to
            // HostPushEvery.
            try { Apply(); _nextHostPush = 0f; }   // the next host tick checks every client against the new list
            catch (Exception ex) { Plugin.Log.LogWarning("DNC: " + Key + " change failed: " + ex.Message); }
        }

        static void Apply()
        {
            // The new list is built completely and then swapped in at once, so no check ever sees
            // a half-filled list.
            AccessList parsed = AccessRules.Parse(_cfg == null ? AccessRules.DefaultValue : _cfg.Value);
            // Each change reports its own bad tokens once, not once per lobby or tick.
            for (int i = 0; i < parsed.Warnings.Count; i++) Plugin.Log.LogWarning("DNC: " + parsed.Warnings[i]);
            List = parsed;
            Plugin.Log.LogInfo("DNC: in lobbies you host, DNC can be used by " + parsed.Describe() + ".");
        }

        // --------------------------------------------------------- client side: ask "may I?" and apply the verdict

        internal static void Tick()
        {
            // From here on the state stays wherever it last was; GateRun and GateSend still decide
            // from it.
            if (_tickErrors >= 20) return;                  // stop spamming the log when something is badly wrong
            try { TickInner(); }
            catch (Exception e) { _tickErrors++; Warn("tick", "DNC: access tick failed: " + e.GetType().Name + ": " + e.Message);
                // This prints exactly once, on the failure that reaches the limit.
                if (_tickErrors == 20) Plugin.Log.LogWarning("DNC: access tick failed 20 times; it stops here (clients stay locked, the host still refuses)."); }
        }
        static int _tickErrors;
        static readonly Dictionary<ulong, byte>  _sent     = new Dictionary<ulong, byte>();     // what the host last told each client (byte.MaxValue = allowed)
        static readonly HashSet<ulong>           _asked    = new HashSet<ulong>();               // clients that asked, even if they didn't declare DNC through Net
        static readonly Dictionary<ulong, float> _firstSeen= new Dictionary<ulong, float>();    // when the host first saw a client (waits out the SteamID grace)
        /// <summary>
        /// 0 means the next HostTick runs its pass immediately.
        /// </summary>
        static float _nextHostPush;

        static void TickInner()
        {
            NetworkManager nm = NetworkManager.Singleton;
            // Outside a lobby everything is forgotten, so the next lobby starts from Asking.
            if (nm == null || !nm.IsListening) { LeaveSession(); return; }
            // SetState returns early when nothing changed, so calling it on every host tick costs
            // nothing.
            if (nm.IsServer) { SetState(ClientAccess.Host, 0); HostTick(nm); return; }
            ClientTick(nm);
        }

        // Back to outside a lobby: forget the session and everything the host sent or saw.
        static void LeaveSession()
        {
            _session = null;
            _hostSession = null;
            _sent.Clear(); _asked.Clear(); _firstSeen.Clear();
            SetState(ClientAccess.Offline, 0);
        }

        // A client: ask until the host answers; keep asking while locked, in case the host changes its mind.
        static void ClientTick(NetworkManager nm)
        {
            // Unscaled time keeps the waits in real seconds, even when the game is paused or
            // slowed.
            float now = Time.unscaledTime;
            object session = nm.CustomMessagingManager;
            // A lobby is recognised by the identity of its messaging manager object, not by any
            // id.
            if (!ReferenceEquals(session, _session))        // a new lobby: start asking again
            {
                _session    = session;
                _sessionAt  = now;
                _lastQuery  = -100f;
                _hostDncSeenAt = -1f;
                SetState(ClientAccess.Asking, 0);
            }
            // _sessionAt is already set above, so time spent connecting counts toward NoDncAfter.
            if (session == null || !nm.IsConnectedClient) return;    // still connecting: no channel to ask on yet

            // This is set once per session, from the first time the host's DNC shows up.
            if (Net.HostHasDnc && _hostDncSeenAt < 0f) _hostDncSeenAt = now;    // how long the host has been there without a verdict: is their DNC old or just slow?
            if (State == ClientAccess.NoHostDnc && Net.HostHasDnc) { SetState(ClientAccess.Asking, 0); _hostDncSeenAt = now; }   // the host's DNC showed up late: start asking

            // Allowed and Denied don't ask again. The host's once-a-second pass pushes any change
            // of verdict to them.
            if ((State == ClientAccess.Asking || State == ClientAccess.NoHostDnc || State == ClientAccess.OldHostDnc)
                    && now - _lastQuery >= (State == ClientAccess.Asking ? QueryEveryAsking : QueryEveryLocked))
            { _lastQuery = now; SendQuery(); }

            if (State == ClientAccess.Asking)
            {
                if (Net.HostHasDnc)
                {
                    // The host has DNC but has said nothing for a while: it's an old build (no access check for anything).
                    if (now - _hostDncSeenAt > OldDncAfter) SetState(ClientAccess.OldHostDnc, 0);
                }
                else if (now - _sessionAt > NoDncAfter)
                {
                    SetState(ClientAccess.NoHostDnc, 0);                     // no sign of the host's DNC for a while: the host has none
                }
            }
        }

        // The host: once a second, send each client with DNC its verdict when it changed.
        static void HostTick(NetworkManager nm)
        {
            object session = nm.CustomMessagingManager;
            // A new host session also clears the log limiter, so refusals in the new lobby log
            // from scratch.
            if (!ReferenceEquals(session, _hostSession)) { _hostSession = session; _sent.Clear(); _asked.Clear(); _firstSeen.Clear(); _limiter.Reset(); _nextHostPush = 0f; }
            float now = Time.unscaledTime;
            // The pass runs at most once per HostPushEvery; OnSettingChanged and a new session
            // bring it forward.
            if (now < _nextHostPush) return;
            _nextHostPush = now + HostPushEvery;

            IReadOnlyList<ulong> clients = nm.ConnectedClientsIds;
            if (_firstSeen.Count > 0)
            {
                // Leavers are collected first and removed afterwards, because a Dictionary can't
                // change while its keys are being enumerated.
                List<ulong> gone = null;                         // who's no longer connected: forget them (a new connection is a new first sight)
                foreach (ulong id in _firstSeen.Keys) if (!Contains(clients, id)) { (gone ?? (gone = new List<ulong>())).Add(id); }
                if (gone != null) for (int i = 0; i < gone.Count; i++) { _sent.Remove(gone[i]); _asked.Remove(gone[i]); _firstSeen.Remove(gone[i]); }
            }
            for (int i = 0; i < clients.Count; i++)
            {
                ulong id = clients[i];
                if (id == nm.LocalClientId) continue;                                        // the host itself
                if (!Net.ClientsWithDnc.Contains(id) && !_asked.Contains(id)) continue;      // doesn't have DNC: nothing to tell it
                // onlyIfChanged is true here, so a client hears nothing unless its verdict differs
                // from the last one sent.
                PushVerdict(nm, id, true);
            }
        }

        /// <summary>
        /// This is a linear scan; IReadOnlyList has no Contains.
        /// </summary>
        static bool Contains(IReadOnlyList<ulong> list, ulong id)
        { for (int i = 0; i < list.Count; i++) if (list[i] == id) return true; return false; }

        // The PlayerControllerB for a network client, or null if it isn't there yet.
        static PlayerControllerB FindPlayer(ulong clientId)
        {
            StartOfRound sor = StartOfRound.Instance;
            if (sor == null || sor.allPlayerScripts == null) return null;
            foreach (PlayerControllerB p in sor.allPlayerScripts)
                if (p != null && (p.isPlayerControlled || p.isPlayerDead) && p.actualClientId == clientId) return p;
            return null;
        }

        // The host's own SteamID, to recognise them by SteamID if the network id doesn't match (it normally does).
        static ulong HostSteamId()
        {
            StartOfRound sor = StartOfRound.Instance;
            PlayerControllerB h = sor == null ? null : sor.localPlayerController;
            // 0 means no local player yet; Decide ignores a host SteamID of 0.
            return h != null ? h.playerSteamId : 0UL;
        }

        // Is this client allowed, and why not. The host always is; anyone else is judged by their SteamID (0 if not found).
        static bool AllowedRemote(NetworkManager nm, ulong clientId, out byte reason, out ulong steam, out string name)
        {
            // Before the player object exists, the log shows "client N" with SteamID 0.
            reason = 0; steam = 0; name = "client " + clientId;
            if (clientId == nm.LocalClientId) return true;             // the host, whatever its SteamID is
            PlayerControllerB p = FindPlayer(clientId);
            if (p != null) { steam = p.playerSteamId; if (!string.IsNullOrEmpty(p.playerUsername)) name = p.playerUsername; }
            // requesterIsHost is false because the host's own client already returned above.
            bool ok = AccessRules.Decide(List, steam, HostSteamId(), false);
            // The reason is only filled in on a refusal; an allowed client keeps 0.
            if (!ok) reason = AccessRules.Reason(List, steam);
            return ok;
        }

        // The host tells one client its verdict. `onlyIfChanged` = the regular pass: stay quiet if nothing changed.
        static void PushVerdict(NetworkManager nm, ulong clientId, bool onlyIfChanged)
        {
            byte reason; ulong steam; string name;
            bool ok = AllowedRemote(nm, clientId, out reason, out steam, out name);

            // A client the pass doesn't know the SteamID of yet (the player shows up slightly after the connection):
            // hold the verdict for a few seconds before blocking it. The client's own lock covers the door until the answer lands.
            float now = Time.unscaledTime;
            float first;
            // First sight is recorded on the first push for this client, whether that came from
            // HostTick or OnReq.
            if (!_firstSeen.TryGetValue(clientId, out first)) { first = now; _firstSeen[clientId] = now; }
            // Only the unknown-SteamID refusal waits. Host-only and not-on-list refusals go out at
            // once, because Reason picks them first.
            if (!ok && reason == AccessProto.ReasonNoSteamId && now - first < SteamIdGrace) return;   // wait for its SteamID

            byte want = ok ? byte.MaxValue : reason;                  // we remember it as a byte; 255 = allowed
            byte last;
            // When onlyIfChanged is false (from OnReq or GateRun), the same verdict is sent again
            // regardless.
            if (onlyIfChanged && _sent.TryGetValue(clientId, out last) && last == want) return;

            // The log line is written only when the verdict differs from the last one sent, even
            // on a forced resend.
            bool changed = !_sent.TryGetValue(clientId, out last) || last != want;
            _sent[clientId] = want;
            // EncodeVerdict zeroes the reason when the client is allowed.
            byte[] bytes = AccessProto.EncodeVerdict(ok, reason);
            Net.SendFx(clientId, w => WriteBytes(w, bytes));
            if (changed) Plugin.Log.LogInfo("DNC: access for " + name + (steam != 0 ? " (SteamID " + steam + ")" : "") + ": " + (ok ? "allowed" : "not allowed (" + HostReason(reason) + ")"));
        }

        // A refusal the host logs for itself ("why didn't my SteamID in it work?").
        static string HostReason(byte reason)
        {
            // This wording is only for the host's log; ReasonLocalOnly appears here and never
            // reaches a client.
            switch (reason)
            {
                case AccessProto.ReasonHostOnly: return "AllowedUsers = host";
                case AccessProto.ReasonNotOnList: return "not on AllowedUsers";
                case AccessProto.ReasonNoSteamId: return "SteamID not known yet";
                case ReasonLocalOnly: return "allowed player, but that action only runs on their own PC";
                default: return "not allowed";
            }
        }

        // ------------------------------------------------------------------ the authority: refuse a request before it's acted on

        // Checked on the host before an action runs:
        //   requester is the host            -> run it.
        //   requester is allowed             -> run it, unless the action is Local (it only belongs on the requester's own PC)
        //   requester is not allowed         -> refuse: don't run it, and tell it its verdict again. The log line is rate-limited.
        // Returns a reason to put in the menu and never run, or null to run it.
        internal static string GateRun(ActionDef def, ulong requester, Dictionary<string, string> args)
        {
            // nm is declared outside the try so the catch can still recognise a request from the
            // host itself.
            NetworkManager nm = null;
            try
            {
                nm = NetworkManager.Singleton;
                // Outside a lobby an action only affects this PC, so it runs.
                if (nm == null || !nm.IsListening) return null;                              // not in a lobby: nothing to check
                if (nm.IsServer)
                {
                    if (requester == nm.LocalClientId) return null;                          // the host uses its own DNC
                    // The isolation screen's count-down reply carries the id of who asked for it (`rq`) and must get
                    // back to them: it runs when that player is allowed.
                    string action = def == null ? "?" : def.Id;
                    // This is checked before the requester's own verdict, so the reply passes
                    // whenever the player in rq is allowed.
                    if (action == "isolationreply" && ReplyGoesToAllowed(nm, args)) return null;
                    byte reason; ulong steam; string name;
                    if (AllowedRemote(nm, requester, out reason, out steam, out name))
                    {
                        // Local actions only run on the requester's own PC; the host doesn't run them for a client.
                        if (def != null && def.Scope == Scope.Local) { LogRefusal(requester, name, steam, action, ReasonLocalOnly);
                                // A Local action refused for an allowed client doesn't resend its
                                // verdict; the verdict itself is unchanged.
                                return "The host refused \"" + action + "\": it only runs on your own PC."; }
                        return null;                                                        // allowed: DNC.Handle's usual validation is what's left
                    }
                    LogRefusal(requester, name, steam, action, reason);
                    // This is a forced push, so the same verdict goes out again even if it was
                    // already sent.
                    PushVerdict(nm, requester, false);           // tell it again, straight away, in case it doesn't know
                    return Refusal;
                }
                // A client: nothing runs while it isn't allowed.
                return LockedNow() ? ClientRefusal() : null;
            }
            catch (Exception e)
            {
                // If the access check itself fails, only the host's own requests still run.
                Warn("gate", "DNC: access check failed: " + e.GetType().Name + ": " + e.Message);
                // The inner try guards against nm itself being what threw.
                try { if (nm != null && nm.IsServer && requester == nm.LocalClientId) return null; } catch { }
                // Any other requester is refused while the check is broken.
                return Refusal;
            }
        }

        // The isolation count-down's reply is let through when the player who asked for it (`rq`) is allowed.
        static bool ReplyGoesToAllowed(NetworkManager nm, Dictionary<string, string> args)
        {
            string s = null;
            // A missing or non-numeric rq means the request isn't treated as a reply and gets the
            // usual check.
            if (args == null || !args.TryGetValue("rq", out s)) return false;        // no rq: it isn't one
            ulong rq; if (!ulong.TryParse(s, out rq)) return false;
            byte reason; ulong steam; string name;
            return AllowedRemote(nm, rq, out reason, out steam, out name);
        }

        // The other door: DNC.Send.
        //   host:               nothing to check, false.
        //   client not allowed: don't send, and show the refusal instead.
        // A request leaves only when this client is allowed in the lobby the verdict came from.
        // Returns whether a refusal was put (true = DNC.Send must `return`), or false to go on with the usual flow.
        internal static bool GateSend(string actionId)
        {
            try
            {
                NetworkManager nm = NetworkManager.Singleton;
                if (nm == null || !nm.IsListening || nm.IsServer) return false;
                // Allowed counts only for the messaging manager it was given in, so a verdict from
                // an earlier lobby doesn't open this one.
                if (State == ClientAccess.Allowed && ReferenceEquals(nm.CustomMessagingManager, _session)) return false;
                // The refusal is worded by the current state, for example "waiting for the host's
                // OK" while Asking.
                DNC.SetResult(ClientRefusal());
                return true;
            }
            catch (Exception e) { Warn("send", "DNC: access check failed: " + e.GetType().Name + ": " + e.Message); return true; }
        }

        // What to say to someone sending something this client can't allow. Worded by what we know.
        static string ClientRefusal()
        {
            switch (State)
            {
                case ClientAccess.Asking:     return "DNC is waiting for the host's OK; try again in a moment.";
                case ClientAccess.NoHostDnc:  return "DNC isn't allowed in this lobby (the host doesn't have DNC).";
                case ClientAccess.OldHostDnc: return "DNC isn't allowed in this lobby (the host's DNC is older than 1.4.4).";
                default:                      return Refusal;
            }
        }

        // One line per (client, action) per window: a spammed action is a nuisance, not a reason to fill the host's log.
        static readonly LogLimiter _limiter = new LogLimiter();

        static void LogRefusal(ulong clientId, string name, ulong steam, string action, byte reason)
        {
            int suppressed;
            // The key is client|action, but the suppressed count covers every key since the last
            // logged line.
            if (!_limiter.Allow(clientId + "|" + action, Time.unscaledTime, out suppressed)) return;
            Plugin.Log.LogInfo("DNC: refused \"" + action + "\" from " + name + " (SteamID " + (steam != 0 ? steam.ToString() : "unknown") + ", client " + clientId + "): " + HostReason(reason)
                + (suppressed > 0 ? " (" + suppressed + " more refusals not logged)" : ""));
        }

        // --------------------------------------------------------------- the wire: ask / answer / verdict

        // A question (its first byte is AccessProto.Op: it can share a stream with the rest of DNC).
        internal static bool OnReq(ulong sender, FastBufferReader r)
        {
            try
            {
                NetworkManager nm = NetworkManager.Singleton;
                // Queries are only answered on the host; a client returns false and leaves the
                // message alone.
                if (nm == null || !nm.IsServer) return false;
                byte[] b = TakeIfOurs(ref r);
                if (b == null) return false;
                // A message that starts with Op but is malformed is still consumed, and then
                // ignored.
                if (!AccessProto.DecodeQuery(b)) return true;
                // Asking is treated as proof of DNC even when Net never saw it declared.
                Net.ClientsWithDnc.Add(sender);       // it asked, so it has DNC
                _asked.Add(sender);
                // This is a forced push, so a client that asks again always gets an answer, even
                // if nothing changed.
                PushVerdict(nm, sender, false);       // the answer, now, without waiting for the next pass
                return true;
            }
            catch (Exception e) { Warn("onreq", "DNC: access query failed: " + e.GetType().Name + ": " + e.Message); return false; }
        }

        // The host's verdict: take it and use it.
        internal static bool OnFx(ulong sender, FastBufferReader r)
        {
            try
            {
                NetworkManager nm = NetworkManager.Singleton;
                // Verdicts are only read on a client.
                if (nm == null || nm.IsServer) return false;
                byte[] b = TakeIfOurs(ref r);
                if (b == null) return false;
                // This is set before decoding, so even a malformed verdict ends the NoHostDnc
                // wait.
                Net.HostHasDnc = true;                // whatever the verdict itself says, the host has DNC
                bool allowed; byte reason;
                if (!AccessProto.DecodeVerdict(b, out allowed, out reason)) return true;
                // A verdict can land before ClientTick notices the new lobby. Adopting the session
                // here keeps ClientTick from then resetting this verdict to Asking.
                if (!ReferenceEquals(nm.CustomMessagingManager, _session)) { _session = nm.CustomMessagingManager; _sessionAt = Time.unscaledTime; }
                // SetState runs the menu lock and, on Allowed to Denied, ends this client's
                // effects.
                SetState(allowed ? ClientAccess.Allowed : ClientAccess.Denied, reason);
                return true;
            }
            catch (Exception e) { Warn("onfx", "DNC: access verdict failed: " + e.GetType().Name + ": " + e.Message); return false; }
        }

        // DNC's raw stream doesn't announce itself: read off the first byte and put it back if it isn't an access message.
        static byte[] TakeIfOurs(ref FastBufferReader r)
        {
            int start = r.Position;
            int left = r.Length - start;
            // An empty message is left for the other handlers.
            if (left < 1) return null;
            byte first;
            r.ReadByteSafe(out first);
            // The reader is seeked back to where it started, so the next handler reads the message
            // from its first byte.
            if (first != AccessProto.Op) { r.Seek(start); return null; }
            // At most 32 bytes are taken. Example: a 4-byte verdict with 4 bytes left gives a
            // 4-byte array.
            int n = Math.Min(left, 32);
            byte[] bytes = new byte[n];
            bytes[0] = first;
            for (int i = 1; i < n; i++) { r.ReadByteSafe(out bytes[i]); }
            return bytes;
        }

        static void WriteBytes(FastBufferWriter w, byte[] bytes)
        {
            // Each write uses the Safe variant, which checks the buffer's capacity per byte.
            for (int i = 0; i < bytes.Length; i++) w.WriteByteSafe(bytes[i]);
        }

        static void SendQuery()
        {
            byte[] bytes = AccessProto.EncodeQuery();
            Net.SendReq(w => WriteBytes(w, bytes));
        }

        // --------------------------------------------------------------------------------------- state, menu and effects

        internal static bool IsLocked(ClientAccess s) { return s == ClientAccess.Asking || s == ClientAccess.Denied || s == ClientAccess.NoHostDnc || s == ClientAccess.OldHostDnc; }

        static void SetState(ClientAccess s, byte reason)
        {
            // Same state and reason means no log line, no undo and no menu refresh, so the
            // repeated calls from every tick stay quiet.
            if (State == s && _reason == reason) return;
            ClientAccess previous = State;
            State = s;
            _reason = reason;
            // Asking, Host and Offline aren't logged; Host would otherwise be set on every host
            // tick.
            if (s == ClientAccess.Allowed || s == ClientAccess.Denied || s == ClientAccess.NoHostDnc || s == ClientAccess.OldHostDnc)
                Plugin.Log.LogInfo("DNC: " + StateLine(s, reason));

            // Blocked DURING a lobby (the host changed AllowedUsers): don't leave this client's effects running.
            // Only on the transition from Allowed to Denied.
            if (previous == ClientAccess.Allowed && s == ClientAccess.Denied)
            {
                // Undo and message each have their own try, so a failing undo still leaves the
                // message and the menu lock below.
                try { DNC.UndoMine(); }
                catch (Exception e) { Warn("undo", "DNC: couldn't end your effects: " + e.Message); }
                try { DNC.SetResult("DNC isn't allowed in this lobby any more; your DNC effects were ended."); } catch { }
            }

            bool locked = IsLocked(s);
            // The menu redraws only when the lock actually flips, not on every reason change.
            if (locked != _menuLocked) { _menuLocked = locked; RefreshMenu(); }
        }

        // The lock changed what the menu's top level holds: back to the top, and redraw.
        static void RefreshMenu()
        {
            // The menu goes back to the top level because entries the player was inside may no
            // longer be listed.
            try { if (MenuTree._nav != null) MenuTree._nav.Reset(); MenuView.Dirty = true; }
            catch (Exception e) { Warn("menu", "DNC: menu refresh failed: " + e.Message); }
        }

        // Is this client locked out of DNC right now? Only inside a lobby that isn't hosted here.
        internal static bool LockedNow()
        {
            NetworkManager nm = NetworkManager.Singleton;
            // The host and anyone outside a lobby are never locked.
            if (nm == null || !nm.IsListening || nm.IsServer) return false;
            if (!ReferenceEquals(nm.CustomMessagingManager, _session)) return true;   // a lobby we haven't been approved in yet
            return State != ClientAccess.Allowed;
        }

        // The menu a client gets while it isn't allowed: a line of what's happening, and Settings. Nothing else.
        internal static List<Core.Node> FilterRoot(List<Core.Node> list)
        {
            try
            {
                // When unlocked, the caller's own list comes back unchanged.
                if (list == null || !LockedNow()) return list;
                List<Core.Node> rows = new List<Core.Node>();
                // The label is empty here because LabelFn supplies the text.
                Core.Node info = Core.Node.Info("");
                info.LabelFn = InfoText;                      // re-read each time it's drawn, so the menu isn't stuck on "asking"
                rows.Add(info);
                for (int i = 0; i < list.Count; i++)
                {
                    Core.Node n = list[i];
                    // The match is by label text, first match only. Without a "Settings" node the
                    // menu holds just the info line.
                    if (n != null && n.Label == "Settings") { rows.Add(n); break; }
                }
                return rows;
            }
            catch (Exception e)
            {
                // Fail closed: if the filter itself fails, the menu shows the lock, not DNC.
                Warn("filter", "DNC: menu lock failed: " + e.GetType().Name + ": " + e.Message);
                return new List<Core.Node> { Core.Node.Info("DNC is locked (access check failed, see the log).") };
            }
        }

        static string InfoText()
        {
            // An Allowed state from an earlier lobby is shown as asking, because LockedNow is true
            // for it.
            try { return StateLine(LockedNow() && State == ClientAccess.Allowed ? ClientAccess.Asking : State, _reason); }
            catch { return "DNC is locked."; }
        }

        static string StateLine(ClientAccess s, byte reason)
        {
            switch (s)
            {
                case ClientAccess.Asking:     return "DNC is locked: asking the host whether you may use it...";
                case ClientAccess.Allowed:    return "DNC is allowed in this lobby (the host said yes).";
                case ClientAccess.Denied:
                    string why = AccessProto.ReasonText(reason);
                    // A reason this build doesn't know gives empty text, so no parentheses are
                    // added.
                    return "DNC isn't allowed in this lobby" + (why.Length > 0 ? " (" + why + ")" : "") + ". Only Settings work.";
                case ClientAccess.NoHostDnc:  return "DNC is locked: the host doesn't have DNC. Only Settings work.";
                case ClientAccess.OldHostDnc: return "DNC is locked: the host's DNC is older than 1.4.4 (no access lock). Only Settings work.";
                case ClientAccess.Host:       return "You're the host: DNC is fully available.";
                default:                      return "Not in a lobby: DNC is fully available.";
            }
        }

        // Once per place: a persistent failure (everything goes through the same tick) is one line, not one per second.
        static readonly HashSet<string> _warned = new HashSet<string>();
        /// <summary>
        /// Each `where` warns once per process; _warned is never cleared.
        /// </summary>
        static void Warn(string where, string line) { if (_warned.Add(where)) Plugin.Log.LogWarning(line); }
    }
}
