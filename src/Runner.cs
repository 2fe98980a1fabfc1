using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;
using DefinitelyNotCheats.Core;

namespace DefinitelyNotCheats
{
    // Persistent driver: network pump, input, menu plumbing, state tracking.
    internal class Runner : MonoBehaviour
    {
        internal static Runner Instance;
        internal static bool MenuOpen;

        private bool _wasInGame, _wasLeaving, _slowFlip;
        private float _nextSlowTick;
        private int _errors;
        private static bool _loggedKey;
        private bool _crouchBeforeCtrl;
        private bool _enterHandled;
        /// <summary>
        /// Index 0 is Up and 1 is Down. Each entry holds the unscaled time when that key may repeat
        /// next.
        /// </summary>
        private static readonly float[] _arrowNext = new[] { 0f, 0f };   // up, down key-repeat

        void Awake()
        {
            Instance = this;
        }

        void Update()
        {
            Patches.ApplyLate();
            // One counter caps warnings for all three handlers. After 20 in total, further errors
            // are swallowed silently so a failing feature can't flood the log every frame.
            try { Keys(); } catch (Exception e) { if (_errors++ < 20) Plugin.Log.LogWarning("DNC keys: " + e.Message); }
            try { Tick(); } catch (Exception e) { if (_errors++ < 20) Plugin.Log.LogWarning("DNC tick: " + e); }
        }

        // noclip runs after the player's own movement, every frame
        void LateUpdate()
        {
            try { Noclip.LateTick(); } catch (Exception e) { if (_errors++ < 20) Plugin.Log.LogWarning("DNC noclip: " + e.Message); }
        }

        // Hold-to-repeat for the arrow keys: first press immediate, then repeats after a delay
        private static bool ArrowRepeat(ButtonControl k, int i)
        {
            float t = Time.unscaledTime;
            // A fresh press fires at once and holds off repeats for 0.35 s. After that, a held key
            // fires every 0.06 s, about 16 steps a second. Unscaled time keeps this working when
            // the game's time scale changes.
            if (k.wasPressedThisFrame) { _arrowNext[i] = t + 0.35f; return true; }
            if (k.isPressed && t >= _arrowNext[i]) { _arrowNext[i] = t + 0.06f; return true; }
            return false;
        }

        private float _enterSince = -1f;   // when the current Enter press started (-1 = not waiting on Enter)

        private void Keys()
        {
            var kb = Keyboard.current;
            if (kb == null) return;
            bool ctrl = kb.ctrlKey.isPressed, shift = kb.shiftKey.isPressed;
            bool typing = Game.Typing;
            var lp = Game.Local;
            // Remember the crouch state from before Ctrl went down.
            if (!ctrl && lp != null) _crouchBeforeCtrl = lp.isCrouching;
            // The game's own quick menu opened while ours is up: close ours.
            if (MenuOpen && lp != null && lp.quickMenuManager != null && lp.quickMenuManager.isMenuOpen)
            {
                // Nothing else is handled this frame, so the keys meant for the game's menu don't
                // also move ours.
                SetMenu(false);
                return;
            }
            // Shortcuts are ignored while the player is typing, so text entry containing these
            // keys does nothing.
            if (ctrl && shift && !typing)
            {
                // Holding Ctrl may have changed crouch: put it back when one of the shortcuts fires.
                if ((kb[Key.Backslash].wasPressedThisFrame || kb[Key.End].wasPressedThisFrame || kb.enterKey.wasPressedThisFrame
                     || kb.numpadEnterKey.wasPressedThisFrame || kb.backspaceKey.wasPressedThisFrame)
                    && lp != null && lp.isCrouching != _crouchBeforeCtrl && !lp.isPlayerDead)
                    try { lp.Crouch(_crouchBeforeCtrl); } catch { }
                // The toggle is checked before Enter and Backspace, so it wins when several keys
                // land in one frame.
                if (kb[Key.Backslash].wasPressedThisFrame || kb[Key.End].wasPressedThisFrame) // Ctrl+Shift+\ or Ctrl+Shift+End
                {
                    // This is logged once per session, since the flag is static.
                    if (!_loggedKey) { _loggedKey = true; Plugin.Log.LogInfo("DNC: menu key " + (kb[Key.Backslash].wasPressedThisFrame ? "Backslash (#)" : "End")); }
                    SetMenu(!MenuOpen);
                    return;
                }
                if (kb.enterKey.wasPressedThisFrame || kb.numpadEnterKey.wasPressedThisFrame)
                {
                    DNC.RepeatLast();
                    MenuView.Dirty = true;
                    return;
                }
                if (kb.backspaceKey.wasPressedThisFrame)
                {
                    DNC.UndoMine();
                    MenuView.Dirty = true;
                    return;
                }
            }
            // Hold Enter on a runnable action for 1.5 s to open the "when?" panel for it; a short tap runs it as usual.
            if (!MenuOpen || typing || ctrl) { _enterSince = -1f; return; }
            bool enterDown  = kb.enterKey.wasPressedThisFrame || kb.numpadEnterKey.wasPressedThisFrame;
            bool enterHeld  = kb.enterKey.isPressed || kb.numpadEnterKey.isPressed;
            if (_enterSince >= 0f)
            {
                if (enterHeld)
                {
                    // _enterHandled makes the "when?" panel open only once per hold, however long
                    // Enter stays down.
                    if (!_enterHandled && Time.unscaledTime - _enterSince >= Scheduler.HoldSeconds)
                    {
                        _enterHandled = true;
                        var item = MenuTree.Nav.Peek(); // the selected action (OnRunnableAction already checked on the way in)
                        if (item != null) MenuTree.Nav.PushTemp("When…", Scheduler.WhenNodes(item));
                        MenuView.Dirty = true;
                    }
                    return; // mid-gesture: ignore everything else
                }
                // A release before 1.5 s counts as a tap. The Enter action for a runnable item
                // therefore runs on release, not on press.
                bool wasTap = !_enterHandled;
                _enterSince = -1f;
                if (wasTap) Run(MenuTree.Nav.Press(MenuKey.Enter));
                MenuView.Dirty = true;
                return;
            }
            // Only Enter on a runnable action starts the timer. Any other Enter falls through and
            // is handled at once below.
            if (enterDown && MenuTree.Nav.OnRunnableAction) { _enterSince = Time.unscaledTime; _enterHandled = false; return; }
            MenuKey? k = null;
            // Only one menu key is handled per frame, in this order of priority.
            if (ArrowRepeat(kb.upArrowKey, 0))            k = MenuKey.Up;
            else if (ArrowRepeat(kb.downArrowKey, 1))     k = MenuKey.Down;
            else if (kb.leftArrowKey.wasPressedThisFrame) k = MenuKey.Left;
            else if (kb.rightArrowKey.wasPressedThisFrame) k = MenuKey.Right;
            else if (enterDown)                            k = MenuKey.Enter;
            else if (kb.backspaceKey.wasPressedThisFrame)  k = MenuKey.Back;
            else if (kb.deleteKey.wasPressedThisFrame)     k = MenuKey.Sort;
            if (k == null) return; // no menu key this frame
            Run(MenuTree.Nav.Press(k.Value));
            MenuView.Dirty = true;
        }

        private static void Run(Invoke inv)
        {
            if (inv == null) return;
            // A local action's exception becomes the result text instead of reaching the warning
            // handler in Update.
            if (inv.RunLocal != null) { try { inv.RunLocal(); } catch (Exception e) { DNC.SetResult("Failed: " + e.Message); } }
            else DNC.Invoke(inv.ActionId, inv.Args, inv.Path, false);
            // The tree is refreshed after every run so labels and states reflect what the action
            // changed.
            MenuTree.Nav.Refresh();
        }

        internal static void SetMenu(bool open)
        {
            ModMenus.OnSetMenu(open);
            MenuOpen = open;
            MenuInput.BlockArrows(open); // arrows stop moving the player while the menu is up
            if (open)
            {
                Game.UpdateTarget();
                if (Game.OnMoon) Game.EnsureLevelCaches(false);
                MenuTree.Nav.Refresh();
            }
            MenuView.Dirty = true;
            MenuView.UpdateEnabled();
        }

        private void Tick()
        {
            if (!Game.InGame)
            {
                // Cleanup runs once, on the frame the game is left. Arrow overrides are restored
                // even if the menu was already closed.
                if (_wasInGame) { DNC.CleanupAll("left the game", announce: false); if (MenuOpen) SetMenu(false); MenuInput.BlockArrows(false); }
                _wasInGame = false; _wasLeaving = false;
                return;
            }
            _wasInGame = true;
            Net.Tick();
            bool leaving = StartOfRound.Instance.shipIsLeaving || StartOfRound.Instance.inShipPhase;
            // This fires only on the first frame of leaving. The reason says "game over" when
            // everyone died.
            if (leaving && !_wasLeaving) DNC.CleanupAll(StartOfRound.Instance.allPlayersDead ? "game over" : "takeoff");
            _wasLeaving = leaving;
            // effect registries
            float now = Time.time;
            DNC.LocalFx.Update(now);
            // Only the host updates the host registry and syncs the active list.
            if (Game.IsHost) { DNC.HostFx.Update(now); Net.SyncActive(); }
            FxRunner.Update();
            InsideState.Tick();
            Spectate.Tick();
            GrabEscape.Tick();
            // slow ticks (2 Hz)
            if (Time.unscaledTime >= _nextSlowTick)
            {
                // The next tick is scheduled from now, not from the last due time, so a stall
                // never causes a burst of catch-up ticks.
                _nextSlowTick = Time.unscaledTime + 0.5f;
                Game.UpdateTarget();
                PlayerPatches.TrackSafe();
                if (Game.IsHost && Game.OnMoon) Doors.Track();
                _slowFlip = !_slowFlip;
                // Redraw an open menu every other slow tick; the "Active" and "Today's state" pages
                // are refreshed and redrawn on every slow tick.
                string path = MenuOpen ? MenuTree.Nav.PathText(" › ") : "";
                // A closed menu gives an empty path, so live is false. Matching depends on the
                // exact " › " separator and page names.
                bool live = path == "Active" || path.EndsWith("Mimic+ › Today's state");
                if (MenuOpen && (_slowFlip || live)) { if (live) MenuTree.Nav.Refresh(); MenuView.Dirty = true; }
            }
        }
    }

    // While our menu is open, the arrow keys are unbound from the game's Move action so they only navigate
    // the menu; their previous overrides are put back when it closes.
    internal static class MenuInput
    {
        /// <summary>
        /// Each entry is the Move action, the binding index, and its previous override path (null
        /// if it had none).
        /// </summary>
        private static readonly List<(InputAction, int, string)> _blocked = new List<(InputAction, int, string)>();
        private static readonly string[] Arrows = { "<Keyboard>/upArrow", "<Keyboard>/downArrow", "<Keyboard>/leftArrow", "<Keyboard>/rightArrow" };

        internal static void BlockArrows(bool block)
        {
            try
            {
                if (!block)
                {
                    foreach (var (a, i, prev) in _blocked) if (a != null)
                    {
                        // With no previous override, ours is removed. Otherwise the earlier
                        // override is put back.
                        if (prev == null) a.RemoveBindingOverride(i);
                        else a.ApplyBindingOverride(i, prev);
                    }
                    _blocked.Clear();
                    return;
                }
                // If arrows are already blocked, this returns early. Running again would record
                // our empty overrides as the "previous" ones and lose the real ones.
                if (_blocked.Count > 0) return;
                var mv = IngamePlayerSettings.Instance?.playerInput?.actions?.FindAction("Move");
                if (mv == null) return;
                var bindings = mv.bindings;
                for (int i = 0; i < bindings.Count; i++)
                {
                    string p = bindings[i].effectivePath;
                    // Matching uses the effective path, so a binding only counts if it currently
                    // resolves to an arrow key.
                    if (Array.IndexOf(Arrows, p) < 0) continue; // not an arrow key
                    _blocked.Add((mv, i, bindings[i].overridePath));
                    // An empty override path leaves the binding bound to nothing.
                    mv.ApplyBindingOverride(i, "");
                }
            }
            catch (Exception e) { Plugin.Log.LogWarning("DNC: arrow keys: " + e.Message); }
        }
    }
}
