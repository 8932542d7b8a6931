using EntityStates;
using RoR2;
using UnityEngine;
using BepInEx.Logging;
using System;

namespace HiruzenMod
{
    // Death state: recalls Enma, plays the death line and hands the model over to a ragdoll.
    public sealed class HiruzenDeath : GenericCharacterDeath
    {
        public override void OnEnter()
        {
            base.OnEnter();
            // Recall Enma before the ragdoll takes the visual
            if (UnityEngine.Networking.NetworkServer.active) GetComponent<EnmaController>()?.ServerRecall(false);
            Snd.Voice(characterBody, "Death", 4.5f);
            CharVisual v = CharVisual.Find(characterBody);
            // Ragdoll errors are logged so the death state still completes.
            if (v) { try { Ragdoll.Spawn(v, HiruzenRemoteMotion.For(characterBody) ? HiruzenRemoteMotion.For(characterBody).Velocity : Vector3.zero); } catch (Exception ex) { Plugin.Log.LogWarning("HIRUZEN_RAGDOLL " + ex); } }
            else Plugin.Log.LogWarning("HIRUZEN_RAGDOLL no visual");
        }
        /// <summary>
        /// Left empty because the ragdoll takes the place of a death animation.
        /// </summary>
        public override void PlayDeathAnimation(float crossfadeDuration = 0.1f) { }
        /// <summary>
        /// The body goes after 10 s. The detached ragdoll can outlive it, up to its own 14 s.
        /// </summary>
        public override bool shouldAutoDestroy { get { return fixedAge > 10f; } }
    }
}
