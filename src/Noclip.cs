using GameNetcodeStuff;
using UnityEngine;
using UnityEngine.InputSystem;

namespace DefinitelyNotCheats
{
    /// <summary>
    /// Flying through walls while the "noclip" local effect is on. The player's collider is
    /// switched off and their position is held here: each frame, after the game's own movement,
    /// they are put back where we hold them plus the flight, so walking, gravity and walls have no
    /// say. When the effect ends the collider goes back as it was and the game has them again.
    /// </summary>
    internal static class Noclip
    {
        /// <summary>Metres a second; the Me menu steps it by 5 between 5 and 60.</summary>
        internal static float Speed = 15f;

        private static PlayerControllerB _flying;   // whom we hold; null while the game has the player
        private static bool _controllerWasOn;
        private static Vector3 _at;

        internal static void LateTick()
        {
            var lp = Game.Local;
            bool on = lp != null && !lp.isPlayerDead && DNC.LocalFx.Has("noclip", Game.LocalClientId);
            // A different local player (a new session) hands the old one back before taking the new.
            if ((object)_flying != null && (!on || _flying != lp)) Release();
            if (!on) return;
            if ((object)_flying == null) Take(lp);
            // Keys typed into chat or the terminal don't fly.
            if (!Game.Typing) _at += Direction(lp) * Speed * Time.deltaTime;
            lp.transform.position = _at;
        }

        private static void Take(PlayerControllerB p)
        {
            _flying = p;
            _at = p.transform.position;
            _controllerWasOn = p.thisController != null && p.thisController.enabled;
            if (p.thisController != null) p.thisController.enabled = false;
        }

        private static void Release()
        {
            // A player destroyed with their session has nothing to give back.
            if (_flying != null && _flying.thisController != null) _flying.thisController.enabled = _controllerWasOn;
            _flying = null;
        }

        /// <summary>
        /// Where the keys point, at most one unit long: the game's Move action (WASD, and the arrows
        /// while our menu doesn't have them) along the camera's view, so looking up and walking
        /// forward climbs; Space rises and Ctrl sinks.
        /// </summary>
        private static Vector3 Direction(PlayerControllerB p)
        {
            var kb = Keyboard.current;
            var settings = IngamePlayerSettings.Instance;
            var move = settings != null && settings.playerInput != null && settings.playerInput.actions != null
                ? settings.playerInput.actions.FindAction("Move") : null;
            Vector2 input;
            if (move != null) input = move.ReadValue<Vector2>();
            else input = Vector2.zero;
            var look = p.gameplayCamera != null ? p.gameplayCamera.transform : p.transform;
            var dir = look.forward * input.y + look.right * input.x;
            if (kb != null && kb.spaceKey.isPressed) dir += Vector3.up;
            if (kb != null && kb.ctrlKey.isPressed) dir -= Vector3.up;
            return Vector3.ClampMagnitude(dir, 1f);
        }
    }
}
