using System;
using System.Collections.Generic;
using System.Linq;
using DefinitelyNotCheats.Core;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;

namespace DefinitelyNotCheats
{
    /// <summary>
    /// DNC's messages on Netcode named messages: two raw streams, each message told apart by its
    /// first byte. Every message is offered to Access first (its messages begin with
    /// AccessProto.Op, 6), then read here.
    ///
    ///   "DNC.Req" (client -> host)
    ///     1 HELLO   [byte]                                      this client has DNC
    ///     2 APPLY   [byte][int id][string action][string args]  run an action (args: Args.Encode)
    ///     3 STOP    [byte][int effect id]                       stop one of my host effects
    ///     4 UNDO    [byte]                                      end all my host effects
    ///     5 FXDONE  [byte][int fx id]                           a host effect's fx ended here
    ///   "DNC.Fx" (host -> client)
    ///     1 HELLO   [byte]                                      the host has DNC
    ///     2 RUN     [byte][int fx id][string kind][string args] run an fx kind (id 0: fire and forget)
    ///     3 STOP    [byte][int fx id]                           stop that fx
    ///     4 RESULT  [byte][int request id][string text]         a reply (id 0: one nobody waits for)
    ///     5 ACTIVE  [byte][int n] n x [int id][string label][string target][string waiting][float left]
    /// </summary>
    internal static class Net
    {
        internal const string ReqChannel = "DNC.Req";
        internal const string FxChannel = "DNC.Fx";

        internal const byte ReqHello = 1, ReqStop = 3, ReqUndo = 4, ReqFxDone = 5;   // ReqApply is DNC.ReqApply (2)
        internal const byte FxHello = 1, FxRun = 2, FxStop = 3, FxResult = 4, FxActive = 5;

        // Names and texts are short, but a request may carry a long argument list.
        const int MaxMessage = 64 * 1024;
        const float HelloEvery = 5f;

        /// <summary>A client: the host answered something of DNC's in this lobby.</summary>
        internal static bool HostHasDnc;
        /// <summary>The host: clients that said (or showed) they have DNC.</summary>
        internal static readonly HashSet<ulong> ClientsWithDnc = new HashSet<ulong>();

        static CustomMessagingManager _registered;     // the session our handlers are on
        static float _lastHello = -100f;
        static int _nextRun;
        static int _activeVersion = -1;
        static readonly Dictionary<ulong, string> _sentActive = new Dictionary<ulong, string>();

        internal static void Tick()
        {
            var nm = NetworkManager.Singleton;
            var cmm = nm != null && nm.IsListening ? nm.CustomMessagingManager : null;
            // A new messaging manager is a new session: register on it and start afresh.
            if (cmm != null && !ReferenceEquals(cmm, _registered))
            {
                _registered = cmm;
                HostHasDnc = false;
                ClientsWithDnc.Clear();
                _sentActive.Clear();
                _activeVersion = -1;
                _lastHello = -100f;
                cmm.RegisterNamedMessageHandler(ReqChannel, OnReq);
                cmm.RegisterNamedMessageHandler(FxChannel, OnFx);
            }
            if (cmm != null)
            {
                if (!nm.IsServer)
                {
                    // Say hello until the host answers; a host without DNC never does.
                    if (nm.IsConnectedClient && !HostHasDnc && Time.unscaledTime - _lastHello >= HelloEvery)
                    {
                        _lastHello = Time.unscaledTime;
                        SendReq(w => w.WriteByteSafe(ReqHello));
                    }
                }
                else if (ClientsWithDnc.Count > 0)
                {
                    // Forget who left: a new connection has to say hello again.
                    var ids = nm.ConnectedClientsIds;
                    ClientsWithDnc.RemoveWhere(id => !ids.Contains(id));
                    foreach (ulong gone in new List<ulong>(_sentActive.Keys)) if (!ClientsWithDnc.Contains(gone)) _sentActive.Remove(gone);
                }
            }
            Access.Tick();
        }

        /// <summary>Every PC in the lobby, this one included (just this one outside a lobby).</summary>
        internal static List<ulong> AllClients()
        {
            var nm = NetworkManager.Singleton;
            if (nm == null || !nm.IsListening) return new List<ulong> { Game.LocalClientId };
            var list = new List<ulong>(nm.ConnectedClientsIds);
            if (!list.Contains(nm.LocalClientId)) list.Add(nm.LocalClientId);
            return list;
        }

        // ---------------------------------------------------------------------------------- sending

        /// <summary>A client to the host.</summary>
        internal static void SendReq(Action<FastBufferWriter> write) => Send(ReqChannel, NetworkManager.ServerClientId, write);

        /// <summary>The host to a client.</summary>
        internal static void SendFx(ulong client, Action<FastBufferWriter> write) => Send(FxChannel, client, write);

        static void Send(string channel, ulong to, Action<FastBufferWriter> write)
        {
            var nm = NetworkManager.Singleton;
            var cmm = nm != null && nm.IsListening ? nm.CustomMessagingManager : null;
            if (cmm == null) return;
            using (var w = new FastBufferWriter(256, Allocator.Temp, MaxMessage))
            {
                write(w);
                cmm.SendNamedMessage(channel, to, w, NetworkDelivery.ReliableFragmentedSequenced);
            }
        }

        /// <summary>A client asks the host to run an action. Returns the request's id, which its reply carries.</summary>
        internal static int SendRun(string id, Dictionary<string, string> args)
        {
            int request = ++_nextRun;
            string encoded = Args.Encode(args);
            SendReq(w =>
            {
                w.WriteByteSafe(DNC.ReqApply);
                w.WriteValueSafe(request);
                w.WriteValueSafe(id);
                w.WriteValueSafe(encoded);
            });
            return request;
        }

        /// <summary>The host answers a client's request (id 0 when no request waits for it).</summary>
        internal static void SendResult(ulong client, int id, string text)
        {
            if (client == Game.LocalClientId) { DNC.OnResult(id, text); return; }
            SendFx(client, w =>
            {
                w.WriteByteSafe(FxResult);
                w.WriteValueSafe(id);
                w.WriteValueSafe(text ?? "");
            });
        }

        /// <summary>
        /// The host: each client with DNC gets the list of its own host effects whenever that list
        /// changed (the time left is counted down on the client).
        /// </summary>
        internal static void SyncActive()
        {
            var nm = NetworkManager.Singleton;
            if (nm == null || !nm.IsListening || !nm.IsServer || ClientsWithDnc.Count == 0) return;
            bool newcomer = false;
            foreach (ulong client in ClientsWithDnc) if (client != nm.LocalClientId && !_sentActive.ContainsKey(client)) newcomer = true;
            if (DNC.HostFx.Version == _activeVersion && !newcomer) return;
            _activeVersion = DNC.HostFx.Version;
            float now = Time.time;
            foreach (ulong client in ClientsWithDnc)
            {
                if (client == nm.LocalClientId) continue;
                var mine = DNC.HostFx.Views(client, now);
                var sig = new System.Text.StringBuilder();
                foreach (var v in mine) sig.Append(v.Id).Append('|').Append(v.Label).Append('|').Append(v.Target).Append('|').Append(now + v.Remaining).Append(';');
                string s = sig.ToString();
                if (_sentActive.TryGetValue(client, out var last) && last == s) continue;
                _sentActive[client] = s;
                SendFx(client, w =>
                {
                    w.WriteByteSafe(FxActive);
                    w.WriteValueSafe(mine.Count);
                    foreach (var v in mine)
                    {
                        w.WriteValueSafe(v.Id);
                        w.WriteValueSafe(v.Label ?? "");
                        w.WriteValueSafe(v.Target ?? "");
                        w.WriteValueSafe(v.WaitingText ?? "");
                        w.WriteValueSafe(v.Remaining);
                    }
                });
            }
        }

        // ---------------------------------------------------------------------------------- receiving

        // The host's stream: what clients ask.
        static void OnReq(ulong sender, FastBufferReader r)
        {
            try
            {
                if (Access.OnReq(sender, r)) return;
                var nm = NetworkManager.Singleton;
                if (nm == null || !nm.IsServer) return;
                r.ReadByteSafe(out byte kind);
                switch (kind)
                {
                    case ReqHello:
                        ClientsWithDnc.Add(sender);
                        SendFx(sender, w => w.WriteByteSafe(FxHello));
                        break;
                    case DNC.ReqApply:
                    {
                        r.ReadValueSafe(out int id);
                        r.ReadValueSafe(out string action);
                        r.ReadValueSafe(out string args);
                        ClientsWithDnc.Add(sender);
                        DNC.OnRequest(sender, id, action, Args.Decode(args));
                        break;
                    }
                    case ReqStop:
                    {
                        r.ReadValueSafe(out int id);
                        DNC.OnStop(sender, id);
                        break;
                    }
                    case ReqUndo:
                        DNC.OnUndo(sender);
                        break;
                    case ReqFxDone:
                    {
                        r.ReadValueSafe(out int id);
                        FxRunner.OnEnded(sender, id);
                        break;
                    }
                }
            }
            catch (Exception e) { Plugin.Log.LogWarning("DNC: bad request from client " + sender + ": " + e.Message); }
        }

        // A client's stream: what the host sends.
        static void OnFx(ulong sender, FastBufferReader r)
        {
            try
            {
                if (Access.OnFx(sender, r)) return;
                r.ReadByteSafe(out byte kind);
                // Anything of DNC's from the host shows it has DNC.
                HostHasDnc = true;
                switch (kind)
                {
                    case FxRun:
                    {
                        r.ReadValueSafe(out int id);
                        r.ReadValueSafe(out string fx);
                        r.ReadValueSafe(out string args);
                        FxRunner.StartHere(fx, Args.Decode(args), id);
                        break;
                    }
                    case FxStop:
                    {
                        r.ReadValueSafe(out int id);
                        FxRunner.StopHere(id);
                        break;
                    }
                    case FxResult:
                    {
                        r.ReadValueSafe(out int id);
                        r.ReadValueSafe(out string text);
                        DNC.OnResult(id, text);
                        break;
                    }
                    case FxActive:
                    {
                        r.ReadValueSafe(out int n);
                        var views = new List<EffectView>();
                        for (int i = 0; i < n; i++)
                        {
                            r.ReadValueSafe(out int id);
                            r.ReadValueSafe(out string label);
                            r.ReadValueSafe(out string target);
                            r.ReadValueSafe(out string waiting);
                            r.ReadValueSafe(out float left);
                            views.Add(new EffectView { Id = id, Label = label, Target = target, WaitingText = waiting.Length > 0 ? waiting : null, Remaining = left });
                        }
                        DNC.SetHostViews(views);
                        break;
                    }
                }
            }
            catch (Exception e) { Plugin.Log.LogWarning("DNC: bad message from the host: " + e.Message); }
        }
    }
}
