/*
 * Drives two sets of client-side feedback and one networked skill switch. MudPass follows the
 * owner of an EarthWall through the wall's local box: it spawns ripples, bursts and drips, and
 * fades the wall's slabs near the camera. MudFade animates each spawned quad and then destroys it.
 * CycleElement moves ElementController to the next element: the pressing side predicts the change
 * locally, and the server sets it and sends it as one byte. ElementController then swaps the
 * matching ElementProxySkillDef onto the secondary slot and copies the real element skill's stock
 * and timer onto it. ElementPips reads the same controller each frame to draw five cooldown bars
 * on the HUD.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using R2API;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.UI;
using On;
using EntityStates;
using RoR2.Skills;
using RoR2.Projectile;
using RoR2.Networking;

namespace HiruzenMod
{
    // Mud passing through a living mud wall. While the owner's body is inside the
    // wall it throws ripple quads at both faces. Crossing in or out spawns a burst
    // on the side crossed, and leaving drips for a moment. Slabs fade as the camera
    // gets close to them.
    public sealed class MudPass : MonoBehaviour
    {
        /// <summary>
        /// Its center, rot, Age and owner place every effect, and a missing wall stops all ripple
        /// work.
        /// </summary>
        public EarthWall wall;
        CharacterBody body;
        /// <summary>
        /// This is the previous frame's containment result; a difference from this frame's result
        /// marks a crossing.
        /// </summary>
        bool inside;
        float nextRipple;
        /// <summary>
        /// This is the previous frame's wall-local body position, kept to tell which face an entry
        /// came through.
        /// </summary>
        Vector3 lastLocal;
        float dripUntil;
        float nextDrip;
        public static readonly Color Mud = new Color(0.15f, 0.10f, 0.06f, 1f);
        public static readonly Color MudDark = new Color(0.09f, 0.06f, 0.04f, 1f);
        /// <summary>
        /// Slabs fade linearly from FadeMin at zero camera distance up to fully opaque at FadeFrom
        /// units.
        /// </summary>
        public static float FadeFrom = 2f;
        public static float FadeMin = 0.3f;
        /// <summary>
        /// Both materials are created lazily once and shared by every MudPass.
        /// </summary>
        static Material ringMat, blobMat;
        /// <summary>
        /// This counter goes up by one for each ripple spawned and is never reset here.
        /// </summary>
        public static int Ripples;

        void Update()
        {
            CameraInside();
            // Work is limited to a wall age from 0.6 to 10.3 seconds. Clearing inside outside that
            // window means a body already in the wall when it opens gets an entry burst.
            if (!wall || wall.Age < 0.6f || wall.Age > 10.3f) { inside = false; return; }
            if (!body && wall.owner) body = wall.owner.GetComponent<CharacterBody>();
            if (!body) return;
            // This step moves the body into wall space: x runs along the wall, y is height and z
            // crosses its thickness.
            Vector3 l = Quaternion.Inverse(wall.rot) * (body.corePosition - wall.center);
            float halfD = 1.3f;
            // The box is |x| < 8, y from -1.5 to 18.6, and |z| < 1.65. For example, z = 1.5 counts
            // as inside and z = 1.7 does not.
            bool inNow = Mathf.Abs(l.x) < 8f && l.y > -1.5f && l.y < 18.6f && Mathf.Abs(l.z) < halfD + 0.35f;
            if (inNow != inside)
            {
                // On entry the side comes from last frame's z, which is the face approached from,
                // unless that z is near zero. On exit it comes from the current z, the face left
                // through. For example, lastLocal.z = -2 on entry gives side -1.
                float side = Mathf.Sign(inNow ? (Mathf.Abs(lastLocal.z) > 0.01f ? lastLocal.z : l.z) : l.z);
                if (side == 0f) side = 1f;
                // An exit burst is a little smaller, at 0.9 scale.
                Burst(l, side, inNow ? 1f : 0.9f);
                Combat.Trace?.Invoke("MUDPASS_" + (inNow ? "ENTER" : "EXIT") + " side=" + side + " t=" + Time.time.ToString("0.00"));
                inside = inNow;
                // This delays the first steady ripple by 0.25 s after any crossing, so it does not
                // land on top of the burst.
                nextRipple = Time.time + 0.25f;
                // Leaving starts a 0.6 s drip window, and the first drip comes at once.
                if (!inNow) { dripUntil = Time.time + 0.6f; nextDrip = Time.time; }
            }
            if (Time.time < dripUntil && Time.time >= nextDrip && body)
            {
                // Drips come every 0.1 s, so about six fall per exit.
                nextDrip = Time.time + 0.1f;
                Fx.Debris(body.corePosition + UnityEngine.Random.insideUnitSphere * 0.35f, 0.25f, 2, 0.4f, 0.32f, 0.6f, null);
            }
            if (inside && Time.time >= nextRipple)
            {
                // While inside, each 0.28 s tick spawns a ripple on both faces at the body's x and
                // height.
                nextRipple = Time.time + 0.28f;
                Ripple(l, 1f, 0.45f, 0.7f, 0.55f);
                Ripple(l, -1f, 0.45f, 0.7f, 0.55f);
            }
            // lastLocal is updated every active frame, not only on crossings.
            lastLocal = l;
        }

        /// <summary>
        /// This caches the child renderers named "Slab", which are found once per wall.
        /// </summary>
        Renderer[] slabR;
        MaterialPropertyBlock fb;

        void CameraInside()
        {
            if (!wall) return;
            var cam = Fx.Cam(); if (!cam) return;
            // The cache is rebuilt whenever it is empty, so a wall with no slabs is searched again
            // each frame. A rebuild also clears faceDepth so FaceDepth measures the new slabs.
            if (slabR == null || slabR.Length == 0)
            {
                slabR = GetComponentsInChildren<MeshRenderer>(true).Where(r => r.name == "Slab").ToArray();
                faceDepth = -1f;           // detect once, then cache for this wall
            }
            if (fb == null) fb = new MaterialPropertyBlock();
            Vector3 cp = cam.transform.position;
            foreach (var r in slabR)
            {
                if (!r) continue;
                // The distance runs from the camera to the slab's bounds, not to its centre. For
                // example, d = 1 gives Lerp(0.3, 1, 0.5) = 0.65.
                float d = Vector3.Distance(r.bounds.ClosestPoint(cp), cp);
                if (r.bounds.Contains(cp)) d = 0f;          // camera inside this slab: fade it fully
                float fade = Mathf.Lerp(FadeMin, 1f, Mathf.Clamp01(d / FadeFrom));
                // Reading the block first keeps any other per-renderer properties while _Fade is
                // changed.
                r.GetPropertyBlock(fb);
                fb.SetFloat("_Fade", fade);
                r.SetPropertyBlock(fb);
            }
        }

        /// <summary>
        /// A value of -1 means not measured yet; any positive value is reused.
        /// </summary>
        float faceDepth = -1f;
        /// <summary>
        /// This returns the half-thickness of the wall. Each slab adds its local z offset plus the
        /// mesh's farthest z extent times its z scale, and the largest wins, never below 1.3 and
        /// capped at 3. For example, offset 0.5, mesh centre z 0, extent 1 and scale 1.2 give 1.7.
        /// </summary>
        float FaceDepth()
        {
            if (faceDepth > 0f) return faceDepth;
            float z = 1.3f;
            if (slabR != null)
            {
                foreach (var r in slabR)
                {
                    if (!r) continue;
                    var f = r.GetComponent<MeshFilter>();
                    if (f && f.sharedMesh)
                    {
                        var bmesh = f.sharedMesh.bounds;
                        var t = r.transform;
                        float s = Mathf.Abs(t.localScale.z);
                        z = Mathf.Max(z, Mathf.Abs(t.localPosition.z) + (Mathf.Abs(bmesh.center.z) + bmesh.extents.z) * s);
                    }
                }
            }
            faceDepth = Mathf.Min(z, 3f);
            return faceDepth;
        }

        Vector3 Face(Vector3 l, float side, float up)
        {
            // The body's height plus the offset is clamped to 0.3–18.1 so effects stay on the
            // wall.
            float y = Mathf.Clamp(l.y + up, 0.3f, 18.1f);
            // The point sits 0.04 outside the chosen face (side ±1), which keeps quads from
            // clipping into the slab.
            return wall.center + wall.rot * new Vector3(l.x, y, side * (FaceDepth() + 0.04f));
        }

        /// <summary>
        /// k scales the effect: 1 on entry and 0.9 on exit. A burst is two ripples of different
        /// size, one dark blob and a spray of debris.
        /// </summary>
        void Burst(Vector3 l, float side, float k)
        {
            Ripple(l, side, 2.3f * k, 0.75f, 1.0f);
            Ripple(l, side, 1.2f * k, 0.6f, 0.9f);
            Blob(Face(l, side, 0f), side, 1.6f * k);
            // The debris starts 0.25 out from the face, 0.4 above the body's height.
            Fx.Debris(Face(l, side, 0.4f) + wall.rot * Vector3.forward * side * 0.25f, 0.45f, 5, 1.6f, 0.45f, 0.8f, null);
        }

        void Ripple(Vector3 l, float side, float size, float life, float alpha)
        {
            if (!ringMat) { ringMat = Fx.AlphaTex(Fx.Ring); ringMat.SetColor("_TintColor", Mud); }
            var q = Fx.Quad(null, ringMat, "MudRipple");
            // Random height jitter from -0.2 to 0.3 keeps repeated ripples from stacking exactly.
            q.transform.position = Face(l, side, UnityEngine.Random.Range(-0.2f, 0.3f));
            // The quad faces along the outward normal of the chosen face and gets a random spin
            // around it.
            q.transform.rotation = Quaternion.LookRotation(wall.rot * Vector3.forward * side) * Quaternion.Euler(0, 0, UnityEngine.Random.Range(0f, 360f));
            // The ripple grows from 30 % to full size over its life.
            var f = q.AddComponent<MudFade>(); f.life = life; f.size0 = size * 0.3f; f.size1 = size; f.alpha = alpha; f.color = Mud;
            Ripples++;
        }

        void Blob(Vector3 at, float side, float size)
        {
            if (!blobMat) { blobMat = Fx.AlphaTex(Fx.Soft); blobMat.SetColor("_TintColor", MudDark); }
            var q = Fx.Quad(null, blobMat, "MudBulge");
            // The extra 0.02 push puts the blob just in front of ripples on the same face.
            q.transform.position = at + wall.rot * Vector3.forward * side * 0.02f;
            q.transform.rotation = Quaternion.LookRotation(wall.rot * Vector3.forward * side);
            // Unlike ripples, the blob shrinks to 75 % as it fades.
            var f = q.AddComponent<MudFade>(); f.life = 0.7f; f.size0 = size; f.size1 = size * 0.75f; f.alpha = 0.85f; f.color = MudDark;
        }
    }

    /// <summary>
    /// Animates one spawned quad: it eases its size, fades its alpha in and out, and destroys it
    /// after life seconds.
    /// </summary>
    public sealed class MudFade : MonoBehaviour
    {
        public float life = 0.7f, size0 = 0.5f, size1 = 2f, alpha = 0.9f;
        public Color color = MudPass.Mud;
        float born = -1f;
        MaterialPropertyBlock mb;
        Renderer r;

        void Update()
        {
            // Setup waits for the first Update, so fields assigned right after AddComponent are in
            // place before born is stamped.
            if (born < 0) { born = Time.time; r = GetComponent<Renderer>(); mb = new MaterialPropertyBlock(); }
            float t = Mathf.Clamp01((Time.time - born) / life);
            if (t >= 1f) { Destroy(gameObject); return; }
            // This is a quadratic ease-out: t = 0.5 gives e = 0.75.
            float e = 1f - (1f - t) * (1f - t);
            // With no camera, a distance of 10 is assumed.
            var cam = Fx.Cam(); float camDist = cam ? Vector3.Distance(cam.transform.position, transform.position) : 10f;
            // Size is capped at 0.3 × camera distance so nearby quads cannot fill the view. At 2
            // units, for example, the cap is 0.6.
            float s = Mathf.Min(Mathf.Lerp(size0, size1, e), camDist * 0.3f);
            transform.localScale = Vector3.one * s;
            // Quads are invisible within 2.5 units of the camera and reach full strength at 5.5.
            float eye = Mathf.Clamp01((camDist - 2.5f) / 3f);
            // The alpha ramps in over the first 12 % of life, then falls as (1 − t)^1.4. At t =
            // 0.06 it is about 0.46 × alpha × eye.
            float a = alpha * Mathf.Clamp01(t / 0.12f) * Mathf.Pow(1f - t, 1.4f) * eye;
            r.GetPropertyBlock(mb); mb.SetColor("_TintColor", new Color(color.r, color.g, color.b, a)); r.SetPropertyBlock(mb);
        }
    }

    // The five elements, in SkillSetup's index order.
    public enum Element { Water, Lightning, Wind, Fire, Earth }

    // One ability in the secondary slot, five elements behind it. The active
    // element is set on the server and synced; the owner predicts its own press
    // for a moment. The slot wears the current element's proxy skill def and
    // mirrors the stock and recharge of that element's real skill.
    public sealed class ElementController : NetworkBehaviour
    {
        /// <summary>
        /// This must match the five Element values, since indices are wrapped modulo it.
        /// </summary>
        public const int Count = 5;
        /// <summary>
        /// Enabled controllers register here and disabled ones remove themselves.
        /// </summary>
        public static readonly List<ElementController> Instances = new List<ElementController>();

        /// <summary>
        /// The authoritative index, written by ServerSet or read from the network.
        /// </summary>
        int synced;
        int predicted = -1;           // optimistic local index, valid until the sync confirms
        /// <summary>
        /// A prediction expires one second after the press.
        /// </summary>
        float predictUntil;

        /// <summary>
        /// These are the real per-element skills, matched by name in Awake; elements without one
        /// stay null.
        /// </summary>
        public GenericSkill[] Skills = new GenericSkill[Count];
        CharacterBody body;
        /// <summary>
        /// The proxy this controller currently has overridden onto the slot; it is null before the
        /// first Apply.
        /// </summary>
        ElementProxySkillDef applied;

        // True while something other than an element proxy sits in the secondary slot.
        public bool HooksActive { get { return body && body.skillLocator && body.skillLocator.secondary && !(body.skillLocator.secondary.skillDef is ElementProxySkillDef); } }

        /// <summary>
        /// For example, 0 gives "HiruzenElementWater".
        /// </summary>
        public static string SkillName(int i) { return "HiruzenElement" + ((Element)i).ToString(); }

        void Awake()
        {
            body = GetComponent<CharacterBody>();
            var all = GetComponents<GenericSkill>();
            for (int i = 0; i < Count; i++)
                foreach (var g in all) if (g.skillName == SkillName(i)) Skills[i] = g;
        }
        void OnEnable() { Instances.Add(this); }
        void OnDisable() { Instances.Remove(this); }
        void Start() { Apply(); }

        public int Current
        {
            get
            {
                // Only the body with effective authority sees its prediction, and only within its
                // one-second window; every other peer reads synced.
                if (body && body.hasEffectiveAuthority && Time.time < predictUntil && predicted >= 0) return predicted;
                return synced;
            }
        }

        // Local, instant: the press itself. The real change follows on the server.
        public void Predict(int i)
        {
            // This wraps any integer into 0–4, negatives included: -1 gives 4 and 7 gives 2.
            predicted = ((i % Count) + Count) % Count;
            predictUntil = Time.time + 1f;
            Apply();
        }

        // Server side, from CycleElement.
        public void ServerSet(int i)
        {
            synced = ((i % Count) + Count) % Count;
            // The dirty bit makes OnSerialize send the new index to clients.
            SetDirtyBit(1u);
            Apply();
        }

        // Puts the current element's proxy on the secondary slot and mirrors the
        // real skill's charge onto it.
        public void Apply()
        {
            if (!body || !body.skillLocator || !body.skillLocator.secondary) return;
            // Current may be the owner's prediction, so the owner's slot changes before the server
            // confirms.
            var want = SkillSetup.Proxies[Current];
            var slot = body.skillLocator.secondary;
            // The method returns early when nothing changed, so calling it every FixedUpdate costs
            // little; mirroring is done only on a swap.
            if (applied == want) return;
            // The old override is removed first so this controller holds just one proxy override
            // at a time.
            if (applied) slot.UnsetSkillOverride(this, applied, GenericSkill.SkillOverridePriority.Upgrade);
            slot.SetSkillOverride(this, want, GenericSkill.SkillOverridePriority.Upgrade);
            applied = want;
            // An immediate mirror makes the new slot show this element's charge, not the one it
            // replaced.
            Mirror(slot, Current);
        }

        // Copies the real element skill's stock and recharge progress onto the slot.
        public void Mirror(GenericSkill slot, int i)
        {
            var real = Skills[i];
            if (!real || !slot) return;
            // Stock is written only when it differs, but the stopwatch is copied on every call.
            if (slot.stock != real.stock) slot.stock = real.stock;
            slot.rechargeStopwatch = real.rechargeStopwatch;
        }

        void FixedUpdate()
        {
            // Running Apply each tick picks up an expired prediction: Current falls back to synced
            // and the proxy is swapped back.
            Apply();
        }

        /// <summary>
        /// The index always fits in one byte, since it is 0–4.
        /// </summary>
        public override bool OnSerialize(NetworkWriter w, bool initial) { w.Write((byte)synced); return true; }
        /// <summary>
        /// Clients swap their proxy as soon as a new index arrives.
        /// </summary>
        public override void OnDeserialize(NetworkReader r, bool initial) { synced = r.ReadByte(); Apply(); }

        // Carries the secondary slot's cooldown scaling and bonus stock over to
        // every element's real skill.
        public static void AfterStats(CharacterBody b)
        {
            // This copies the slot's cooldown scale and flat reduction onto each real element
            // skill. Bonus stock is reset only when it differs.
            var comp = b ? b.GetComponent<ElementController>() : null;
            if (!comp || !b.skillLocator || !b.skillLocator.secondary) return;
            var slot = b.skillLocator.secondary;
            foreach (var r in comp.Skills)
            {
                if (!r) continue;
                r.cooldownScale = slot.cooldownScale;
                r.flatCooldownReduction = slot.flatCooldownReduction;
                if (r.bonusStockFromBody != slot.bonusStockFromBody) r.SetBonusStockFromBody(slot.bonusStockFromBody);
            }
        }
    }

    // Stands in the secondary slot for one element; its numbers are that element's.
    public sealed class ElementProxySkillDef : SkillDef
    {
        /// <summary>
        /// The element's index into ElementController.Skills.
        /// </summary>
        public int element;
        public SkillDef real;            // kept for the proxy's own regen/stock props

        ElementController Ctl(GenericSkill s) { return s ? s.GetComponent<ElementController>() : null; }

        /// <summary>
        /// With real set, recharge and stock queries answer with that element's base numbers;
        /// without it they fall back to this def's own fields.
        /// </summary>
        public override float GetRechargeInterval(GenericSkill s)
        {
            return real ? real.baseRechargeInterval : base.GetRechargeInterval(s);
        }
        public override int GetMaxStock(GenericSkill s) { return real ? real.baseMaxStock : base.GetMaxStock(s); }
        public override int GetRechargeStock(GenericSkill s) { return real ? real.rechargeStock : base.GetRechargeStock(s); }

        // Keeps the slot mirrored to this element's real skill.
        public override void OnFixedUpdate(GenericSkill s, float dt)
        {
            // Each fixed tick of the slot copies the real skill's stock and timer onto it, so the
            // slot follows that element's cooldown.
            var ctl = Ctl(s);
            if (ctl) ctl.Mirror(s, element);
        }

        // The element's real skill pays for the cast too.
        public override void OnExecute(GenericSkill s)
        {
            // The base call pays the slot's stock; the same amount is then taken from the real
            // skill. Mirror copies that back onto the slot on the next tick.
            base.OnExecute(s);
            var ctl = Ctl(s);
            var real = ctl ? ctl.Skills[element] : null;
            if (real)
            {
                real.DeductStock(stockToConsume);
                if (resetCooldownTimerOnUse) real.rechargeStopwatch = 0f;
            }
        }

        public override EntityStates.EntityState InstantiateNextState(GenericSkill s)
        {
            var st = base.InstantiateNextState(s);
            // The element index reaches the state only when that state is an ElementPlaceholder.
            if (st is ElementPlaceholder p) p.element = element;
            return st;
        }
    }

    /// <summary>
    /// The cycle button is usable only with a controller present and with element proxies in the
    /// secondary slot.
    /// </summary>
    public sealed class CycleSkillDef : SkillDef
    {
        ElementController C(GenericSkill s) { return s ? s.GetComponent<ElementController>() : null; }

        public override bool CanExecute(GenericSkill s)
        {
            var c = C(s);
            return c && !c.HooksActive && base.CanExecute(s);
        }

        public override bool IsReady(GenericSkill s)
        {
            var c = C(s);
            return c && !c.HooksActive && base.IsReady(s);
        }

        // The button always shows the element one press away, not the one bound.
        public override UnityEngine.Sprite GetCurrentIcon(GenericSkill s)
        {
            var c = C(s);
            // For example, Current 4 gives (4 + 1) % 5 = 0, so Water's icon.
            return c ? SkillSetup.Proxies[(c.Current + 1) % ElementController.Count].icon : base.GetCurrentIcon(s);
        }
    }

    // Steps the active element forward by one.
    public sealed class CycleElement : EntityStates.BaseState
    {
        /// <summary>
        /// A value of -1 means no step was chosen or received on this peer.
        /// </summary>
        int target = -1;
        public override void OnEnter()
        {
            base.OnEnter();
            var comp = GetComponent<ElementController>();
            if (isAuthority && comp)
            {
                // Only the authority picks the next element; other peers get it through
                // OnDeserialize.
                target = (comp.Current + 1) % ElementController.Count;
                comp.Predict(target);
            }
            // The server commits only a known target. On a host, the predict and the set happen
            // together.
            if (NetworkServer.active && comp && target >= 0) comp.ServerSet(target);
            if (target >= 0)
            {
                // The sound plays on every peer that knows the target; the hand cue is shown only
                // for the authority.
                Util.PlaySound("Play_UI_menuClick", gameObject);
                var v = CharVisual.Find(characterBody);
                var hand = v ? v.Bone("r hand") : null;
                if (hand && isAuthority) ElementCue.Show(hand, target);
            }
            Combat.Trace?.Invoke("CYCLE element=" + ((Element)target).ToString());
        }
        public override void FixedUpdate()
        {
            base.FixedUpdate();
            // The state lasts one fixed tick on the authority and then returns to main.
            if (isAuthority) outer.SetNextStateToMain();
        }
        /// <summary>
        /// With priority Any, any other state can interrupt the cycle.
        /// </summary>
        public override EntityStates.InterruptPriority GetMinimumInterruptPriority() { return EntityStates.InterruptPriority.Any; }
        /// <summary>
        /// The target travels with the state so other peers know which element was chosen.
        /// </summary>
        public override void OnSerialize(NetworkWriter w) { base.OnSerialize(w); w.Write(target); }
        public override void OnDeserialize(NetworkReader r) { base.OnDeserialize(r); target = r.ReadInt32(); }
    }

    // A short glow at the hand in the new element's colour, shown to the owner only.
    public sealed class ElementCue : MonoBehaviour
    {
        /// <summary>
        /// This attaches a glow quad to the hand with no offset and destroys it after 0.35 s, a
        /// little after its 0.3 s animation ends.
        /// </summary>
        public static void Show(Transform hand, int element)
        {
            var go = new GameObject("ElementCue");
            go.transform.SetParent(hand, false);
            var c = go.AddComponent<ElementCue>();
            c.c = PlaceholderIcons.ElementColor(element);
            c.born = Time.time;
            c.q = Fx.Quad(go.transform, null, "Cue");
            // Each cue gets its own material, so tinting sharedMaterial changes only this quad.
            var mat = Fx.Additive(Fx.Soft);
            c.q.GetComponent<Renderer>().sharedMaterial = mat;
            Destroy(go, 0.35f);
        }
        float born;
        GameObject q;
        Color c;
        void LateUpdate()
        {
            if (!q) return;
            var cam = Fx.Cam();
            // The quad copies the camera's rotation so it always faces the viewer.
            if (cam) q.transform.rotation = cam.transform.rotation;
            // t runs from 1 down to 0 over 0.3 s, so the glow grows from 0.6 to 1.1 while its
            // alpha drops to zero.
            float t = Mathf.Clamp01(1f - (Time.time - born) / 0.3f);
            q.transform.localScale = Vector3.one * (0.6f + 0.5f * (1f - t));
            q.GetComponent<Renderer>().sharedMaterial.SetColor("_TintColor", new Color(c.r, c.g, c.b, t));
        }
    }

    // Five cooldown bars above the secondary icon, painted in each element's colour,
    // the current one framed - player HUDs only, only while the element proxies are in place.
    public sealed class ElementPips : MonoBehaviour
    {
        /// <summary>
        /// This holds the last show result from any HUD's pips, shared across all of them.
        /// </summary>
        public static bool LastVisible;
        RoR2.UI.HUD hud;
        RectTransform root;
        Image[] frame = new Image[ElementController.Count];
        Image[] back = new Image[ElementController.Count];
        Image[] fill = new Image[ElementController.Count];
        static Sprite white;

        // A failed install is logged rather than thrown.
        public static void Install()
        {
            // The original Awake runs first, then the pips are added to that HUD.
            On.RoR2.UI.HUD.Awake += (orig, self) =>
            {
                orig(self);
                try { self.gameObject.AddComponent<ElementPips>().hud = self; }
                catch (Exception e) { Plugin.Log.LogWarning("HIRUZEN_PIPS " + e); }
            };
        }

        /// <summary>
        /// A 4×4 white sprite built once and reused by every pip image.
        /// </summary>
        static Sprite White
        {
            get
            {
                if (!white)
                {
                    var t = new Texture2D(4, 4);
                    var px = new Color[16];
                    for (int i = 0; i < 16; i++) px[i] = Color.white;
                    t.SetPixels(px); t.Apply();
                    white = Sprite.Create(t, new Rect(0, 0, 4, 4), Vector2.one * 0.5f);
                }
                return white;
            }
        }

        void Build(RoR2.UI.SkillIcon icon)
        {
            var go = new GameObject("HiruzenElementPips", typeof(RectTransform));
            root = (RectTransform)go.transform;
            // The root is anchored to the top centre of the icon with its pivot at the bottom, 6
            // units above it and 70 wide.
            root.SetParent(icon.transform, false);
            root.anchorMin = root.anchorMax = new Vector2(0.5f, 1f);
            root.pivot = new Vector2(0.5f, 0f);
            root.anchoredPosition = new Vector2(0f, 6f);
            root.sizeDelta = new Vector2(70f, 14f);
            for (int i = 0; i < ElementController.Count; i++)
            {
                var p = new GameObject("Pip" + i, typeof(RectTransform));
                var rt = (RectTransform)p.transform;
                rt.SetParent(root, false);
                rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 0.5f);
                rt.sizeDelta = new Vector2(11f, 11f);
                // With 14-unit spacing, the pips sit at x = -28, -14, 0, 14 and 28.
                rt.anchoredPosition = new Vector2((i - 2) * 14f, 0f);
                frame[i] = p.AddComponent<Image>(); frame[i].sprite = White; frame[i].color = new Color(0, 0, 0, 0.8f);
                var bg = new GameObject("Back", typeof(RectTransform)); var b = (RectTransform)bg.transform;
                // The back is inset 1.5 units so the frame shows around it as a border.
                b.SetParent(rt, false); b.anchorMin = Vector2.zero; b.anchorMax = Vector2.one; b.offsetMin = Vector2.one * 1.5f; b.offsetMax = -Vector2.one * 1.5f;
                // Multiplying a Color scales alpha as well, so the back is a faint, darker tint.
                back[i] = bg.AddComponent<Image>(); back[i].sprite = White; back[i].color = PlaceholderIcons.ElementColor(i) * 0.3f;
                var fg = new GameObject("Fill", typeof(RectTransform)); var f = (RectTransform)fg.transform;
                f.SetParent(b, false); f.anchorMin = Vector2.zero; f.anchorMax = Vector2.one; f.offsetMin = f.offsetMax = Vector2.zero;
                fill[i] = fg.AddComponent<Image>(); fill[i].sprite = White; fill[i].type = Image.Type.Filled;
                // The bar fills from the bottom up.
                fill[i].fillMethod = Image.FillMethod.Vertical; fill[i].fillOrigin = 0;
                fill[i].color = PlaceholderIcons.ElementColor(i);
            }
        }

        void Update()
        {
            if (!hud) return;
            var body = hud.targetBodyObject;
            var comp = body ? body.GetComponent<ElementController>() : null;
            // Pips appear only for a body with a controller, with element proxies in place, and
            // when the HUD has a second skill icon.
            bool show = comp && !comp.HooksActive && hud.skillIcons != null && hud.skillIcons.Length > 1 && hud.skillIcons[1];
            LastVisible = show;
            // Pips are hidden, not destroyed, so they can show again without a rebuild.
            if (!show) { if (root) root.gameObject.SetActive(false); return; }
            // The pips are built on first show and reused after that.
            if (!root) Build(hud.skillIcons[1]);
            root.gameObject.SetActive(true);
            int cur = comp.Current;        // the chosen one, not the straggler the slot shows
            for (int i = 0; i < ElementController.Count; i++)
            {
                var g = comp.Skills[i];
                if (!g) continue;
                // A pip is full when any stock remains; otherwise it shows stopwatch ÷ final
                // interval. For example, 3 of 8 seconds gives 0.375. A zero interval counts as
                // full.
                float f = g.stock > 0 ? 1f : (g.CalculateFinalRechargeInterval() > 0f ? Mathf.Clamp01(g.rechargeStopwatch / g.CalculateFinalRechargeInterval()) : 1f);
                fill[i].fillAmount = f;
                Color c = PlaceholderIcons.ElementColor(i);
                // A pip with no stock is dimmed to 55 %, including its alpha.
                fill[i].color = g.stock > 0 ? c : c * 0.55f;
                bool isCurrent = i == cur;
                // The current element gets a white frame, grown from 11 to 14 units.
                frame[i].color = isCurrent ? new Color(1, 1, 1, 0.95f) : new Color(0, 0, 0, 0.8f);
                frame[i].rectTransform.sizeDelta = new Vector2(isCurrent ? 14f : 11f, isCurrent ? 14f : 11f);
            }
        }
    }

}
