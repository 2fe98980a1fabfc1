/*
 * Mirrors a teammate's view into a corner overlay. Start puts a child camera under their gameplay
 * camera and has it render into a 640x360 texture. Tick renders it by hand at most about 30 times
 * a second and stops once the target dies or is no longer player-controlled. Draw paints the
 * texture during repaint into the rect Relayout derives from settings. The state is static, so one
 * view exists at a time, and Stop destroys the camera and texture.
 */
using System;
using GameNetcodeStuff;
using UnityEngine;
using UnityEngine.Rendering.HighDefinition;

namespace DefinitelyNotCheats
{
    /// <summary>Watch a teammate's view: a small camera cloned onto their gameplay camera,
    /// rendering into a texture and drawn in the corner.</summary>
    internal static class Spectate
    {
        private static Camera _cam;
        private static RenderTexture _rt;
        private static PlayerControllerB _who;
        private static float _nextRender;
        internal static bool Active => _cam != null;

        internal static string Start(PlayerControllerB target)
        {
            // Stopping first lets a new Start replace an existing view and frees its camera and
            // texture.
            Stop();
            if (target == null || target.isPlayerDead) return "Pick a living target first.";
            if (target == Game.Local) return "That's you.";
            var theirs = target.gameplayCamera;
            if (theirs == null) return "Their camera isn't available.";
            // The 640x360 size has the same 16:9 shape as the overlay rect.
            _rt = new RenderTexture(640, 360, 24, RenderTextureFormat.ARGB32);
            _rt.filterMode = FilterMode.Point;
            _rt.name = "DNCSpectate";
            _rt.Create();
            var go = new GameObject("DNCSpectateCam");
            // parented under their camera with a local identity: it wears their view
            go.transform.SetParent(theirs.transform, false);
            _cam = go.AddComponent<Camera>();
            _cam.CopyFrom(theirs);
            _cam.targetTexture = _rt;
            _cam.enabled = false;                   // we render by hand, throttled
            // CopyFrom has no HDRP clause, so their HD camera settings are copied over separately
            var hd = theirs.GetComponent<HDAdditionalCameraData>();
            var hdCopy = go.AddComponent<HDAdditionalCameraData>();
            if (hd != null) hd.CopyTo(hdCopy);
            // Keeps HDRP's history buffers between the manual, throttled renders.
            hdCopy.hasPersistentHistory = true;
            _who = target;
            Relayout();
            MenuView.UpdateEnabled();
            return "Watching " + target.playerUsername + "'s view.";
        }

        internal static void Stop(string why = null)
        {
            // Only a view that was actually running reports a reason and refreshes the menu, so
            // calling Stop when idle does nothing visible.
            var was = _cam != null;
            if (_cam != null) UnityEngine.Object.Destroy(_cam.gameObject);
            if (_rt != null) { _rt.Release(); UnityEngine.Object.Destroy(_rt); }
            _cam = null; _rt = null; _who = null;
            if (was)
            {
                if (why != null) DNC.SetResult(why);
                MenuView.UpdateEnabled();
            }
        }

        internal static void Tick()
        {
            if (_cam == null) return;
            // Checked before the throttle, so a target's death or departure is caught on the next
            // tick.
            if (_who == null || _who.isPlayerDead || !_who.isPlayerControlled) { Stop("Their view switched off: they died or left."); return; }
            if (Time.unscaledTime < _nextRender) return;
            // Unscaled time keeps the 1/30 s spacing steady when the game's time scale changes.
            _nextRender = Time.unscaledTime + 1f / 30f;
            try { _cam.Render(); }
            catch (Exception e) { Plugin.Log.LogWarning("DNC: spectate render failed: " + e.Message); Stop("Their view switched off (render error)."); }
        }

        private static Rect _rect;
        internal static void Relayout()
        {
            // spectateSize 0 gives a quarter of the screen width, 1 a third, and anything else
            // half. On a 1920-wide screen at size 1 the rect is 640x360.
            var frac = Settings.Data.spectateSize == 0 ? 0.25f : Settings.Data.spectateSize == 1 ? 1f / 3f : 0.5f;
            var margin = 12f;
            var w = Screen.width * frac;
            var h = w * 9f / 16f;
            // Corners 0 and 2 sit at the left, corners 0 and 1 at the top, and any other value
            // falls to the right or bottom edge.
            var x = Settings.Data.spectateCorner is 0 or 2 ? margin : Screen.width - w - margin;
            var y = Settings.Data.spectateCorner is 0 or 1 ? margin : Screen.height - h - margin;
            // The test only passes for corner 0 with the menu open at menuPosition 1. In that case
            // y drops to 45% of the screen height.
            if (Settings.Data.spectateCorner is 0 or 1 && Runner.MenuOpen && Settings.Data.menuPosition == 1 && Settings.Data.spectateCorner == 0)
                y = Screen.height * 0.45f;         // menu owns the top-left, so spectate steps under it
            _rect = new Rect(x, y, w, h);
        }

        internal static void Draw()
        {
            if (_rt == null) return;
            // Only repaint events draw, so other IMGUI events cost nothing.
            if (Event.current.type != EventType.Repaint) return;
            // A zero-width rect means no layout has been computed yet.
            if (_rect.width < 1f) Relayout();
            // ScaleToFit keeps the aspect ratio inside the rect, and alphaBlend false draws the
            // view opaque.
            GUI.DrawTexture(_rect, _rt, ScaleMode.ScaleToFit, alphaBlend: false);
        }
    }
}
