/*
 * Keeps one persistent helper object that gives every body carrying the Soaked buff a floating
 * icon with drips under it. Install creates that helper once and keeps it across scene loads.
 * Every 0.2 seconds Update scans all character bodies, builds an effect for each newly soaked one
 * and destroys the effects of bodies that died or lost the buff. Every frame it moves each effect
 * above its body and turns the icon toward the camera. The dictionary that maps bodies to effects
 * is the only state the scan and the per-frame pass share.
 */
using System.Collections.Generic;
using UnityEngine;
using RoR2;

namespace HiruzenMod
{
    /// <summary>Soaked: icon sprite hovering above the drenched body, clearly readable, always
    /// facing the camera, with small drips below.</summary>
    public sealed class SoakedFx : MonoBehaviour
    {
        private static SoakedFx instance;
        public static void Install()
        {
            // Unity's bool check on the static field makes repeat calls do nothing while the
            // helper is alive.
            if (instance) return;
            // Keep it alive through stage loads
            GameObject holder = new GameObject("HiruzenSoakedFx");
            DontDestroyOnLoad(holder);
            instance = holder.AddComponent<SoakedFx>();
        }

        /// <summary>
        /// Effect roots are not parented to their bodies, so Update has to position them itself
        /// every frame.
        /// </summary>
        private readonly Dictionary<CharacterBody, GameObject> fx = new Dictionary<CharacterBody, GameObject>();
        /// <summary>
        /// Time of the next buff scan, which caps the dictionary rebuild at five times per second.
        /// </summary>
        private float next;
        /// <summary>
        /// Shared by every soaked body's effect and built once, on the first call to Make.
        /// </summary>
        private static Material iconMat, dripMat;

        private void Update()
        {
            if (Time.time >= next)
            {
                next = Time.time + 0.2f;
                // With no Soaked buff resolved, the frame ends here and the positioning pass below
                // is skipped.
                if (!Plugin.Soaked) return;
                foreach (CharacterBody b in CharacterBody.readOnlyInstancesList)
                {
                    if (!b) continue;
                    if (b.HasBuff(Plugin.Soaked) && !fx.ContainsKey(b))
                    {
                        fx[b] = Make(b);
                    }
                }
                // Remove ones no longer soaked
                List<CharacterBody> gone = new List<CharacterBody>();
                foreach (KeyValuePair<CharacterBody, GameObject> kv in fx)
                    if (!kv.Key || !kv.Key.HasBuff(Plugin.Soaked)) { if (kv.Value) Destroy(kv.Value); gone.Add(kv.Key); }
                foreach (CharacterBody b in gone) fx.Remove(b);
            }

            Camera cam = Fx.Cam();
            foreach (KeyValuePair<CharacterBody, GameObject> kv in fx)
            {
                if (!kv.Key || !kv.Value) continue;
                // Uses the top of the main hurtbox collider when there is one, otherwise a guess
                // one unit above the core.
                float yTop = kv.Key.mainHurtBox ? kv.Key.mainHurtBox.collider.bounds.max.y : kv.Key.corePosition.y + 1f;
                // The icon floats 0.55 units above the body's top. The drips, placed one unit
                // below the root, start about 0.45 units below that top.
                kv.Value.transform.position = new Vector3(kv.Key.corePosition.x, yTop + 0.55f, kv.Key.corePosition.z);
                // Billboard each frame
                Transform child = kv.Value.transform.GetChild(0);
                // Child 0 is the icon quad, because Make parents it under the root before the
                // particle system.
                if (cam) child.rotation = cam.transform.rotation;
            }
        }

        private GameObject Make(CharacterBody b)
        {
            if (!iconMat)
            {
                iconMat = Fx.AlphaTex(Media.Icon("soaked").texture);
                // Plain white tint keeps the sprite's own colours
                iconMat.SetColor("_TintColor", Color.white);
                dripMat = Fx.AlphaSoft;
            }
            GameObject root = new GameObject("Soaked");
            GameObject q = Fx.Quad(root.transform, iconMat, "Icon");
            q.transform.localScale = Vector3.one * 0.55f;
            // Small drips near the body
            ParticleSystem drip = Fx.Particles(root.transform, dripMat, new Color(0.45f, 0.75f, 1f, 0.8f), 0.18f, 0.6f, 0.5f, 30);
            ParticleSystem.EmissionModule em = drip.emission; em.rateOverTime = 14f;
            ParticleSystem.MainModule sm = drip.main; sm.loop = true; sm.gravityModifier = 1.2f;
            ParticleSystem.ShapeModule sh = drip.shape; sh.radius = 0.6f; drip.transform.localPosition = Vector3.down * 1f;
            drip.Play();
            return root;
        }
    }
}
