/*
 * Holds the timing data for one-shot action clips and gesture overlays; the visual stamps each
 * one's start time when it plays it, and Age (seconds since that stamp) drives both.
 */
using R2API;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;
using System.Linq;

namespace HiruzenMod
{
    // A one-shot action clip played from startF to endF over duration seconds.
    public sealed class ActionPlay
    {
        public string clip; public StaffAction staff;
        public float startF, endF, duration, started, yaw;
        public bool pinRoot;
        public float Age { get { return Time.time - started; } }
        public float Frame
        {
            get
            {
                // Age is divided by at least 0.01 s, so a zero duration cannot divide by zero. For
                // example, startF 10, endF 40, duration 1 and Age 0.5 give frame 25; later ages
                // hold at 40.
                return Mathf.Lerp(startF, endF,
                    Mathf.Clamp01(Age / Mathf.Max(0.01f, duration)));
            }
        }
    }

    public sealed class Gesture
    {
        public string clip;
        public float startF, endF, duration, started;
        public float fadeIn = 0.07f, fadeOut = 0.12f;
        public float playSeconds;
        public bool holdUpper, fullBodyWhenStill = true;
        public float Age { get { return Time.time - started; } }
    }
}
