using EntityStates;
using UnityEngine;

namespace HiruzenMod
{
    // Keeps airborne wall-jump for WallRun (GenericCharacterMain would drain jumpInputReceived first).
    public sealed class HiruzenMain : GenericCharacterMain
    {
        public override void ProcessJump()
        {
            // While WallRun owns the jump, the input is cleared and the base jump is skipped.
            var wr = GetComponent<WallRun>();
            if (wr && wr.OwnsJump())
            {
                jumpInputReceived = false;
                return;
            }
            base.ProcessJump();
        }
    }
}
