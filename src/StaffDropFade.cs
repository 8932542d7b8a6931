using RoR2;
using UnityEngine;

namespace HiruzenMod
{
    // A dropped staff rests for a while, puffs smoke, then shrinks away and frees its mesh.
    public sealed class StaffDropFade : MonoBehaviour
    {
        public Mesh mesh;
        private float born;
        private bool puffed;
        private void Start() { born = Time.time; }
        private void Update()
        {
            float t = Time.time - born;
            float rest = 4f; // resting time before shrinking
            if (t < rest) return;
            if (!puffed) { puffed = true; EffectManager.SpawnEffect(Fx.Smoke, new EffectData { origin = transform.position, scale = 0.8f, start = transform.position }, false); }
            // The staff shrinks linearly over 0.35 s. For example, t = 4.175 gives half size.
            float k = Mathf.Clamp01(1f - (t - rest) / 0.35f);
            transform.localScale = Vector3.one * k;
            if (k <= 0f)
            {
                var m = mesh;
                Destroy(gameObject);
                // The copied mesh is not freed with the GameObject, so it is destroyed separately.
                if (m) Destroy(m);
            }
        }
    }
}
