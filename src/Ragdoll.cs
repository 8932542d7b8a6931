using UnityEngine;
using RoR2;
using System.Collections.Generic;
using System.Linq;

namespace HiruzenMod
{
    // Turns the character's skeleton into a physics ragdoll when he dies.
    public static class Ragdoll
    {
        // {limb bone, parent bone} — limbs are simple capsules sized by the bone's spacing
        private static readonly string[][] parts =
        {
            new[]{"pelvis",""}, new[]{"spine1","pelvis"}, new[]{"head","spine1"},
            new[]{"l upperarm","spine1"}, new[]{"l forearm","l upperarm"},
            new[]{"r upperarm","spine1"}, new[]{"r forearm","r upperarm"},
            new[]{"l thigh","pelvis"}, new[]{"l calf","l thigh"},
            new[]{"r thigh","pelvis"}, new[]{"r calf","r thigh"}
        };

        /// <summary>
        /// At most four corpses are kept, oldest first out.
        /// </summary>
        private static readonly Queue<GameObject> corpses = new Queue<GameObject>();

        public static void Spawn(CharVisual v, Vector3 velocity)
        {
            var bones = new Dictionary<string, Transform>();
            foreach (var p in parts)
            {
                Transform t = v.Bone(p[0]);
                // Every bone is checked before anything changes, so a missing bone leaves the
                // model untouched.
                if (!t) { Plugin.Log.LogWarning("HIRUZEN_RAGDOLL missing bone " + p[0]); return; }
                bones[p[0]] = t;
            }
            // Detach everything so RoR2's visual destruction cannot delete the ragdoll with its body.
            Transform model = v.Presentation;
            // Keeps the world pose while detaching.
            model.SetParent(null, true);
            if (v.Anim) v.Anim.Stop();                       // freeze the pose it died in
            v.Dying = true; v.enabled = false;
            if (v.Staff)
            {
                try { v.Staff.Drop(velocity); } catch (System.Exception e) { Plugin.Log.LogWarning("HIRUZEN_STAFFDROP " + e.Message); }   // staff drops to the ground instead of vanishing with him
                v.Staff.Hide();                                                                                                // and its renderer leaves the model's renderer list
                var staffCM = v.GetComponent<CharacterModel>(); var sr = v.Staff.GetComponent<Renderer>();
                if (staffCM && sr && staffCM.baseRendererInfos != null)
                    staffCM.baseRendererInfos = staffCM.baseRendererInfos.Where(ri => ri.renderer != sr).ToArray();
            }

            var rigidbodies = new Dictionary<string, Rigidbody>();
            // Parents come before children in `parts`, so rigidbodies holds the parent when its joint
            // is made.
            foreach (var p in parts)
            {
                Transform t = bones[p[0]];
                t.gameObject.layer = LayerIndex.debris.intVal;
                Rigidbody rb = t.gameObject.AddComponent<Rigidbody>();
                rb.mass = p[0] == "pelvis" || p[0] == "spine1" ? 8f : 3f;
                rb.drag = 0.2f; rb.angularDrag = 0.8f;
                rb.velocity = velocity * 0.6f + Vector3.up * 1.5f;
                // Size each capsule from the bone's real extent and scale.
                Transform child = null;
                // Bone length comes from the first child that has children or is a hand or foot.
                // Otherwise 0.18 is used.
                foreach (Transform c in t) if (c.childCount > 0 || c.name.Contains("hand") || c.name.Contains("foot")) { child = c; break; }
                CapsuleCollider cap = t.gameObject.AddComponent<CapsuleCollider>();
                float boneLength = child ? child.localPosition.magnitude : 0.18f;
                float boneScale = Mathf.Max(0.01f, t.lossyScale.x);
                // The radius is divided by scale so the world size stays fixed. For example,
                // lossyScale 0.5 gives a local limb radius of 0.12, which is 0.06 in the world.
                cap.radius = (p[0] == "pelvis" || p[0] == "spine1" ? 0.13f : p[0] == "head" ? 0.11f : 0.06f) / boneScale;
                // The height never drops below the capsule's diameter.
                cap.height = Mathf.Max(cap.radius * 2f, boneLength);
                Vector3 dir = child ? child.localPosition.normalized : Vector3.up;
                // The capsule axis follows the largest component of the bone direction.
                cap.direction = Mathf.Abs(dir.x) > Mathf.Abs(dir.y) ? (Mathf.Abs(dir.x) > Mathf.Abs(dir.z) ? 0 : 2)
                                : (Mathf.Abs(dir.y) > Mathf.Abs(dir.z) ? 1 : 2);
                cap.center = dir * boneLength * 0.5f;
                rigidbodies[p[0]] = rb;
                if (p[1] != "")
                {
                    CharacterJoint j = t.gameObject.AddComponent<CharacterJoint>();
                    j.connectedBody = rigidbodies[p[1]];
                    j.enableProjection = true;
                    // Twist is held to ±30° and swing to 45°.
                    SoftJointLimit lim = j.lowTwistLimit; lim.limit = -30f; j.lowTwistLimit = lim;
                    SoftJointLimit hi = j.highTwistLimit; hi.limit = 30f; j.highTwistLimit = hi;
                    SoftJointLimit sw = j.swing1Limit; sw.limit = 45f; j.swing1Limit = sw;
                }
            }
            // Corpse pieces ignore collisions with every character body
            foreach (Collider col in model.GetComponentsInChildren<Collider>())
                foreach (var cb in CharacterBody.readOnlyInstancesList)
                    if (cb) foreach (Collider other in cb.GetComponentsInChildren<Collider>())
                        Physics.IgnoreCollision(col, other);

            corpses.Enqueue(model.gameObject);
            while (corpses.Count > 4) { GameObject old = corpses.Dequeue(); if (old) Object.Destroy(old); }
            // Each corpse lasts at most 14 seconds even when fewer than four exist.
            Object.Destroy(model.gameObject, 14f);
            Plugin.Log.LogInfo("HIRUZEN_RAGDOLL spawned");
        }
    }
}
