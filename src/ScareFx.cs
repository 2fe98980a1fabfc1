/*
 * Registers scare effects in FxRunner.Kinds under short names, each as a factory that reads its
 * arguments through Args. A factory either acts once and returns null, or returns a SimpleFx. That
 * SimpleFx has an OnUpdate callback, which gets the current time and returns false once the effect
 * is over, and an OnStop callback that puts back what it changed. Points come from the "p"
 * argument via WorldFx.Vec, and sounds go through PlayAt, which builds short-lived 3D audio
 * objects on the mixer group found by Sfx. Effects that touch scene objects (lights, fog,
 * flashlight bulbs, renderers) save the prior state before changing it. The termline and stamina
 * kinds also publish static fields for code elsewhere to read.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DefinitelyNotCheats.Core;
using GameNetcodeStuff;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Audio;
using UnityEngine.Rendering.HighDefinition;

namespace DefinitelyNotCheats
{
    /// <summary>
    /// Extra FxRunner kinds for local scare effects.
    /// All of it runs in this client only.
    /// </summary>
    internal static class ScareFx
    {
        /// <summary>
        /// Takes the local player's movement-audio mixer group, falls back to the ship door's
        /// group, and returns null when neither exists, which leaves spawned sources on Unity's
        /// default output.
        /// </summary>
        private static AudioMixerGroup Sfx()
        {
            PlayerControllerB p = Game.Local;
            if (p != null && p.movementAudio != null && p.movementAudio.outputAudioMixerGroup != null)
                return p.movementAudio.outputAudioMixerGroup;
            // The null-conditional covers the case where no StartOfRound instance exists yet.
            AudioSource door = StartOfRound.Instance?.shipDoorAudioSource;
            return door != null ? door.outputAudioMixerGroup : null;
        }

        /// <summary>Spatial one-shot that cleans itself up (whole clip, or maxSeconds).</summary>
        internal static AudioSource PlayAt(AudioClip clip, Vector3 pos, float volume = 1f, float maxSeconds = 0f)
        {
            if (clip == null) return null;
            GameObject go = new GameObject("DNCSound");
            go.transform.position = pos;
            AudioSource src = go.AddComponent<AudioSource>();
            src.clip = clip;
            src.outputAudioMixerGroup = Sfx();
            // Fully 3D, with logarithmic rolloff: the sound is at full volume within 2.5 m and
            // fades out toward 45 m, with no pitch shift from movement.
            src.spatialBlend = 1f;
            src.rolloffMode = AudioRolloffMode.Logarithmic;
            src.minDistance = 2.5f;
            src.maxDistance = 45f;
            src.dopplerLevel = 0f;
            src.volume = volume;
            src.Play();
            // The lifetime is capped at the clip length, for example 2 s for a 6 s clip with
            // maxSeconds 2, and 6 s with maxSeconds 0 or 10. The object is destroyed 0.2 s after
            // that.
            float life = maxSeconds > 0f ? Mathf.Min(maxSeconds, clip.length) : clip.length;
            UnityEngine.Object.Destroy(go, life + 0.2f);
            return src;
        }

        /// <summary>
        /// Assigning through the indexer replaces any factory already stored under the same name,
        /// so a repeated call overwrites rather than throws.
        /// </summary>
        internal static void Register()
        {
            // ---- play a catalog clip, in the world or over your walkie ----
            FxRunner.Kinds["sound"] = a => {
                // An unknown or missing catalog name yields no clip, and the effect does nothing.
                AudioClip clip = SoundCatalog.Resolve(Args.Get(a, "c"));
                if (clip == null) return null;
                float max = Args.GetFloat(a, "max", 0f);
                // With w=1 the clip plays once, non-spatially, on the held, switched-on walkie's
                // own source. The "max" cutoff is used only by the world-position path below.
                if (Args.Get(a, "w") == "1")
                {
                    WalkieTalkie wt = HeldWalkie(Game.Local);
                    if (wt == null || wt.thisAudio == null) return null;
                    wt.thisAudio.PlayOneShot(clip);
                    return null;
                }
                PlayAt(clip, WorldFx.Vec(Args.Get(a, "p")), 1f, max);
                return null;
            };

            // ---- footsteps behind you for a while (end when you look at it) ----
            FxRunner.Kinds["follow"] = a => {
                PlayerControllerB p = Game.Local;
                if (p == null || StartOfRound.Instance.footstepSurfaces == null) return null;
                // Always draws from the clips of the first footstep surface, whatever the player
                // is standing on.
                AudioClip[] steps = StartOfRound.Instance.footstepSurfaces[0].clips;
                float end = Time.time + Args.GetFloat(a, "s", 20f);
                Vector3 last = p.transform.position;
                float moved = 0f;
                // Before the player moves, "behind" means opposite the camera's flat forward
                // direction.
                Vector3 lastMove = Flat(p.gameplayCamera.transform.forward);
                return new SimpleFx
                {
                    OnUpdate = now => {
                        // Ends on death or after "s" seconds, which defaults to 20.
                        if (p == null || p.isPlayerDead || now > end) return false;
                        Vector3 step = p.transform.position - last;
                        step.y = 0f;
                        last = p.transform.position;
                        // Moves under 0.02 m per frame (squared 0.0004) keep the previous
                        // direction, so standing still does not turn the follower around.
                        if (step.sqrMagnitude > 0.0004f) lastMove = step.normalized;
                        // Ends once the flat view direction is within 60 degrees of the way back
                        // along the last move (dot above 0.5), meaning the player turned to face
                        // the steps.
                        if (Vector3.Dot(Flat(p.gameplayCamera.transform.forward), -lastMove) > 0.5f) return false;
                        moved += step.magnitude;
                        float stride = p.isSprinting ? 2.2f : 1.6f;
                        // One step per 1.6 m walked or 2.2 m sprinted; at 0.1 m per frame while
                        // walking, that is a step every 16 frames, placed 3.5 m behind along the
                        // move direction.
                        if (moved >= stride)
                        {
                            moved = 0f;
                            PlayAt(steps[UnityEngine.Random.Range(0, steps.Length)],
                                p.transform.position - lastMove * 3.5f, 0.8f);
                        }
                        return true;
                    },
                };
            };

            // ---- lights flicker in a radius around the point, then restore ----
            FxRunner.Kinds["flickernear"] = a => {
                RoundManager rm = RoundManager.Instance;
                if (rm == null || rm.allPoweredLights == null) return null;
                Vector3 pos = WorldFx.Vec(Args.Get(a, "p"));
                // Only powered lights within 18 m of the point take part.
                List<Light> lights = rm.allPoweredLights
                    .Where(l => l != null && Vector3.Distance(l.transform.position, pos) < 18f).ToList();
                // The saved states are kept in the same order as the lights, so OnStop can restore
                // by index.
                List<bool> orig = lights.Select(l => l.enabled).ToList();
                // The flicker length is fixed at 3 s and is not read from the arguments.
                float end = Time.time + 3f;
                float next = 0f;
                return new SimpleFx
                {
                    OnUpdate = now => {
                        if (now > end) return false;
                        if (now >= next)
                        {
                            // Because next starts at 0, the first update toggles at once; after
                            // that each state holds for 0.05 to 0.18 s.
                            next = now + UnityEngine.Random.Range(0.05f, 0.18f);
                            foreach (Light l in lights)
                                if (l != null) l.enabled = UnityEngine.Random.value > 0.5f;
                        }
                        return true;
                    },
                    OnStop = () => {
                        // Each light gets back exactly the enabled state it had when the effect
                        // began.
                        for (int i = 0; i < lights.Count; i++)
                            if (lights[i] != null) lights[i].enabled = orig[i];
                    },
                };
            };

            // ---- the facility goes dark for a while (staggered like a power-off) ----
            FxRunner.Kinds["blackout"] = a => {
                RoundManager rm = RoundManager.Instance;
                if (rm == null || rm.allPoweredLightsAnimators == null) return null;
                Vector3 pos = WorldFx.Vec(Args.Get(a, "p"));
                // Farthest first, so the darkness sweeps in toward the point and the lights
                // nearest it go out last.
                List<Animator> order = rm.allPoweredLightsAnimators
                    .Where(x => x != null).OrderByDescending(x => Vector3.Distance(x.transform.position, pos)).ToList();
                float start = Time.time;
                int done = 0;
                List<Animator> off = new List<Animator>();
                return new SimpleFx
                {
                    OnUpdate = now => {
                        // The share switched off ramps linearly over 8 s. With 40 animators, at 2
                        // s ceil(40 × 0.25) = 10 are off, and from 8 s on all are. OnUpdate never
                        // returns false, so the dark lasts until the effect is stopped elsewhere.
                        int should = Mathf.Min(order.Count, Mathf.CeilToInt(order.Count *
                            Mathf.Clamp01((now - start) / 8f)));
                        // The done counter makes each animator switch off only once, however many
                        // frames pass between updates.
                        while (done < should)
                        {
                            Animator anim = order[done];
                            // Only animators this effect actually turned off are remembered for
                            // restoring.
                            if (anim != null) { anim.SetBool("on", false); off.Add(anim); }
                            done++;
                        }
                        return true;
                    },
                    OnStop = () => {
                        // Lights come back on only when the power is not off permanently, so a
                        // real loss of power is not undone.
                        foreach (Animator anim in off)
                            if (anim != null && RoundManager.Instance != null && !RoundManager.Instance.powerOffPermanently)
                                anim.SetBool("on", true);
                    },
                };
            };

            // ---- your flashlight gives out (flicker, or dies for good) ----
            FxRunner.Kinds["flashlight"] = a => {
                // Picks the first switched-on flashlight in the local player's slots; with none
                // on, the effect does nothing.
                FlashlightItem fl = Game.Local?.ItemSlots?.OfType<FlashlightItem>()
                    .FirstOrDefault(f => f != null && f.isBeingUsed);
                if (fl == null) return null;
                bool die = Args.Get(a, "mode") == "die";
                float end = Time.time + 5f;
                float next = 0f;
                // Tracks whether the player has switched the torch off since the effect began.
                bool wasUsing = true;
                return new SimpleFx
                {
                    OnUpdate = now => {
                        if (fl == null) return false;
                        // Die mode has no time limit: the bulb is forced dark every update until
                        // the player switches the torch off and then on again.
                        if (die)
                        {
                            if (!fl.isBeingUsed) wasUsing = false;
                            if (fl.isBeingUsed && !wasUsing) return false;   // came back on
                            SetBulb(fl, false);
                            return true;
                        }
                        // Flicker mode runs for a fixed 5 s, each state holds 0.04 to 0.2 s, and
                        // the bulb is lit about 55% of the time (value above 0.45).
                        if (now > end) return false;
                        if (now >= next)
                        {
                            next = now + UnityEngine.Random.Range(0.04f, 0.2f);
                            SetBulb(fl, UnityEngine.Random.value > 0.45f);
                        }
                        return true;
                    },
                    OnStop = () => { if (fl != null) SetBulb(fl, fl.isBeingUsed); },
                };
            };

            // ---- the apparatus' removal sound plays where it stands ----
            FxRunner.Kinds["apparatus"] = a => {
                // Uses the first apparatus found and prefers its removal sound over its disconnect
                // sound; when neither exists, nothing plays.
                LungProp lp = UnityEngine.Object.FindObjectOfType<LungProp>();
                AudioClip clip = lp != null ? (lp.removeFromMachineSFX ?? lp.disconnectSFX) : null;
                Vector3 pos = lp != null ? lp.transform.position : WorldFx.Vec(Args.Get(a, "p"));
                if (clip != null) PlayAt(clip, pos);
                return null;
            };

            // ---- a line for the terminal screen, pending until the fx ends ----
            FxRunner.Kinds["termline"] = a => {
                // One static slot holds the line, so a later termline replaces an earlier one, and
                // stopping the effect clears it while the line is still its own.
                PendingTerminalLine = Args.Get(a, "line");
                // _id defaults to -1 and is stored beside the line, so OnStop clears the line only
                // while no later termline has taken the slot. Two calls that both lack _id share
                // -1 and clear each other's line.
                int id = Args.GetInt(a, "_id", -1);
                PendingTerminalFx = id;
                return new SimpleFx { OnStop = () => { if (PendingTerminalFx == id) PendingTerminalLine = null; } };
            };

            // ---- a blip on your radar for a moment ----
            FxRunner.Kinds["radarblip"] = a => {
                // Without a radar-dot template the effect does nothing; otherwise the dot lasts a
                // fixed 15 s and is then destroyed.
                GameObject dot = MakeRadarDot(WorldFx.Vec(Args.Get(a, "p")));
                if (dot == null) return null;
                float end = Time.time + 15f;
                return new SimpleFx
                {
                    OnUpdate = now => now < end,
                    OnStop = () => { if (dot != null) UnityEngine.Object.Destroy(dot); },
                };
            };

            // ---- thick haze around you for a while ----
            FxRunner.Kinds["fog"] = a => {
                LocalVolumetricFog fog = RoundManager.Instance?.indoorFog;
                PlayerControllerB p = Game.Local;
                if (fog == null || p == null) return null;
                // The active flag, the parameter struct and the position are all captured before
                // anything changes, so OnStop can return the indoor fog to exactly this state.
                bool wasActive = fog.gameObject.activeSelf;
                LocalVolumetricFogArtistParameters orig = fog.parameters;
                Vector3 origPos = fog.transform.position;
                fog.gameObject.SetActive(true);
                var pr = fog.parameters;
                // Caps the mean free path at 4, treating a non-positive value as 20 first: a
                // current 10 becomes 4, while a current 2 stays 2, since thicker fog is kept.
                pr.meanFreePath = Mathf.Min(pr.meanFreePath > 0f ? pr.meanFreePath : 20f, 4f);
                // A 40 × 14 × 40 box that stays centred on the player, because each update moves
                // it to the player's position.
                pr.size = new Vector3(40f, 14f, 40f);
                fog.parameters = pr;
                // The haze lasts a fixed 30 s.
                float end = Time.time + 30f;
                return new SimpleFx
                {
                    OnUpdate = now => {
                        if (p != null && fog != null) fog.transform.position = p.transform.position;
                        return now < end;
                    },
                    OnStop = () => {
                        if (fog != null)
                        {
                            fog.parameters = orig;
                            fog.transform.position = origPos;
                            fog.gameObject.SetActive(wasActive);
                        }
                    },
                };
            };

            // ---- a real lightning strike at the point ----
            FxRunner.Kinds["lightning"] = a => {
                StormyWeather sw = UnityEngine.Object.FindObjectOfType<StormyWeather>();
                List<GameObject> reactivate = new List<GameObject>();
                if (sw == null)
                {
                    // An inactive weather object is not found by the active-objects search;
                    // Resources.FindObjectsOfTypeAll reaches the disabled scene object.
                    sw = Resources.FindObjectsOfTypeAll<StormyWeather>().FirstOrDefault(
                        x => x != null && x.gameObject.scene.IsValid());
                    if (sw == null) return null;
                    // bring the inactive parent chain up for the strike itself
                    for (Transform t = sw.transform; t != null; t = t.parent)
                        if (!t.gameObject.activeSelf) { t.gameObject.SetActive(true); reactivate.Add(t.gameObject); }
                }
                // The two private random fields are set through reflection only while they are
                // still null. They are seeded from "seed" (default 1) and seed + 1, so generators
                // the weather object already has are left alone.
                Traverse tr = Traverse.Create(sw);
                int seed = Args.GetInt(a, "seed", 1);
                if (tr.Field("seed").GetValue() == null)
                    tr.Field("seed").SetValue(new System.Random(seed));
                if (tr.Field("targetedThunderRandom").GetValue() == null)
                    tr.Field("targetedThunderRandom").SetValue(new System.Random(seed + 1));
                sw.LightningStrike(WorldFx.Vec(Args.Get(a, "p")), true);
                // When nothing had to be activated, the strike is a one-off and no effect is kept.
                if (reactivate.Count == 0) return null;
                // Tear the temporary activation down again after the strike.
                float end = Time.time + 3f;
                return new SimpleFx
                {
                    OnUpdate = now => now < end,
                    OnStop = () => { for (int i = reactivate.Count - 1; i >= 0; i--)
                        if (reactivate[i] != null) reactivate[i].SetActive(false); },
                };
            };

            // ---- sap your stamina for a moment ----
            FxRunner.Kinds["stamina"] = a => {
                PlayerControllerB p = Game.Local;
                if (p == null) return null;
                float end = Time.time + 3f;
                // Publishes the 3 s end time in DrainUntil for code elsewhere to read.
                DrainUntil = end;
                return new SimpleFx
                {
                    OnUpdate = now => {
                        if (p == null) return false;
                        // Zeroes the sprint meter and forces exhaustion on every update, so no
                        // stamina can come back during the 3 s.
                        p.sprintMeter = 0f;
                        p.isExhausted = true;
                        return now < end;
                    },
                };
            };

            // ---- drop whatever you're holding ----
            FxRunner.Kinds["drop"] = a => {
                PlayerControllerB p = Game.Local;
                // Drops only when something is held and no grab animation is under way.
                if (p != null && p.currentlyHeldObjectServer != null && !p.isGrabbingObjectAnimation)
                    p.DiscardHeldObject();
                return null;
            };

            // ---- take a little damage, never below 20 health ----
            FxRunner.Kinds["hit"] = a => {
                PlayerControllerB p = Game.Local;
                if (p == null || p.isPlayerDead) return null;
                // Deals at most 10 damage and never takes health below 20: 100 becomes 90, 25
                // becomes 20, and at 20 or less dmg is zero or negative and nothing happens.
                int dmg = Mathf.Min(10, p.health - 20);
                if (dmg > 0) p.DamagePlayer(dmg, true, true);
                return null;
            };

            // ---- wobbly drunk vision for a while ----
            FxRunner.Kinds["drunk"] = a => {
                PlayerControllerB p = Game.Local;
                if (p == null) return null;
                float end = Time.time + Args.GetFloat(a, "s", 15f);
                return new SimpleFx
                {
                    OnUpdate = now => {
                        if (p == null) return false;
                        // Max keeps any stronger drunkenness already present and raises both
                        // values to at least 1 on every update for "s" seconds, which defaults to
                        // 15.
                        p.drunkness = Mathf.Max(p.drunkness, 1f);
                        p.drunknessInertia = Mathf.Max(p.drunknessInertia, 1f);
                        return now < end;
                    },
                };
            };

            // ---- another player vanishes from your view (body, held item and
            //      footsteps stay hidden until the fx ends) ----
            FxRunner.Kinds["invisible"] = a => {
                // The player index comes from "p"; a missing or bad index, or the local player,
                // leaves nothing to hide.
                PlayerControllerB target = Game.PlayerByIndex(Args.GetInt(a, "p", -1));
                if (target == null || target == Game.Local) return null;
                // Holds only renderers this effect turned off; ones that were already off are
                // never added, so OnStop does not switch them on.
                HashSet<Renderer> hidden = new HashSet<Renderer>();
                Action sweep = () => {
                    // Includes inactive children, so parts that become active later are hidden
                    // once they are enabled.
                    foreach (Renderer r in target.GetComponentsInChildren<Renderer>(true))
                        if (r.enabled) { hidden.Add(r); r.enabled = false; }
                    GrabbableObject held = target.currentlyHeldObjectServer;
                    if (held != null)
                        foreach (Renderer r in held.GetComponentsInChildren<Renderer>(true))
                            if (r.enabled) { hidden.Add(r); r.enabled = false; }
                    // the footstep sound would give them away
                    if (target.movementAudio != null) target.movementAudio.mute = true;
                };
                // Hides the player at once, then the sweep repeats every 0.25 s to catch renderers
                // enabled since, such as a newly picked-up item.
                sweep();
                float next = 0f;
                return new SimpleFx
                {
                    OnUpdate = now => {
                        if (target == null) return false;
                        if (now >= next) { next = now + 0.25f; sweep(); }
                        return true;
                    },
                    OnStop = () => {
                        // Re-enables every renderer the sweeps hid, including ones on items the
                        // player has since dropped, and unmutes the footsteps.
                        foreach (Renderer r in hidden)
                            if (r != null) r.enabled = true;
                        if (target != null && target.movementAudio != null) target.movementAudio.mute = false;
                    },
                };
            };
        }

        /// <summary>Horizontal-only version of a direction.</summary>
        private static Vector3 Flat(Vector3 v) { v.y = 0f; return v.sqrMagnitude > 0.0001f ? v.normalized : Vector3.forward; }

        /// <summary>
        /// Switches the bulb light and its glow; the holder's helmet light is switched only while
        /// the torch is set to use it.
        /// </summary>
        private static void SetBulb(FlashlightItem f, bool on)
        {
            if (f.flashlightBulb != null) f.flashlightBulb.enabled = on;
            if (f.flashlightBulbGlow != null) f.flashlightBulbGlow.enabled = on;
            // a held torch may light through the helmet light instead
            PlayerControllerB holder = f.playerHeldBy;
            if (holder != null && holder.helmetLight != null && f.usingPlayerHelmetLight)
                holder.helmetLight.enabled = on;
        }

        /// <summary>
        /// Returns the first switched-on walkie in the player's slots, or null when there is none
        /// or the slots are missing.
        /// </summary>
        internal static WalkieTalkie HeldWalkie(PlayerControllerB p)
        {
            if (p == null || p.ItemSlots == null) return null;
            return p.ItemSlots.OfType<WalkieTalkie>().FirstOrDefault(w => w != null && w.isBeingUsed);
        }

        /// <summary>
        /// A dot for the map radar, cloned from the first stock enemy radar dot found.
        /// </summary>
        private static GameObject MakeRadarDot(Vector3 pos)
        {
            // The layer index is compared against each prefab child to find radar-dot objects.
            int layer = LayerMask.NameToLayer("MapRadar");
            GameObject template = null;
            // On a PC that never opened the spawn lists the catalog isn't built yet.
            EnemyCatalog.Ensure();
            foreach (EnemyEntry e in EnemyCatalog.All)
            {
                GameObject prefab = e.Type?.enemyPrefab;
                if (prefab == null) continue;
                // Searches each enemy prefab, including inactive children, for an object on the
                // MapRadar layer that has a Renderer and "Dot" in its name (any case). The inner
                // break ends that prefab's search, and the outer break stops at the first template
                // found.
                foreach (Transform t in prefab.GetComponentsInChildren<Transform>(true))
                    if (t.gameObject.layer == layer && t.GetComponent<Renderer>() != null
                        && t.name.IndexOf("Dot", StringComparison.OrdinalIgnoreCase) >= 0)
                    { template = t.gameObject; break; }
                if (template != null) break;
            }
            if (template == null) return null;
            // The clone is placed one unit above the point and keeps the template's rotation.
            GameObject dot = UnityEngine.Object.Instantiate(template, pos + Vector3.up, template.transform.rotation);
            // strip everything except the mesh
            foreach (Component c in dot.GetComponentsInChildren<Component>(true))
                if (!(c is Transform) && !(c is Renderer) && !(c is MeshFilter))
                    UnityEngine.Object.Destroy(c);
            // The template may be inactive inside its prefab, so the clone is switched on
            // explicitly.
            dot.SetActive(true);
            return dot;
        }

        // ---- terminal screen line ----

        /// <summary>Pending line for the terminal screen.</summary>
        internal static string PendingTerminalLine;
        /// <summary>Fx id paired with the pending line.</summary>
        internal static int PendingTerminalFx = -1;
        /// <summary>
        /// The Time.time at which the latest stamina drain ends; this class only sets it.
        /// </summary>
        internal static float DrainUntil;
    }

    /// <summary>One choice in a sound picker.</summary>
    internal sealed class SoundPick
    {
        public string Label;
        public AudioClip Clip;
    }
}
