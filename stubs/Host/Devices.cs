// Stand-in for the player's input devices: what the host's typed commands hold down, the move stick and the aim.
using System.Collections.Generic;
using UnityEngine;

namespace Host
{
    public static class Devices
    {
        /// <summary>Keys and mouse buttons held down (mouse buttons as KeyCode.Mouse0 and KeyCode.Mouse1).</summary>
        public static readonly HashSet<KeyCode> Held = new HashSet<KeyCode>();
        /// <summary>The move stick as a world direction (y ignored); zero when released.</summary>
        public static Vector3 Move;
        /// <summary>The world point under the crosshair, or null to aim along the body's facing.</summary>
        public static Vector3? AimPoint;
    }
}
