using R2API;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace HiruzenMod
{
    // A planted staff: its ground point and the time it stays planted until.
    public sealed class StaffPlant
    {
        /// <summary>
        /// Plain record with public fields; nothing here validates them.
        /// </summary>
        public Vector3 ground; public float until;
    }
}
