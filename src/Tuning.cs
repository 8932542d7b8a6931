/*
 * Holds the mod's static config entries and binds them by section in Bind. Every entry is null
 * until Bind runs, so it must run before any is read. Bind also routes Combat.Trace into the
 * plugin log when verbose logging is on.
 */
using BepInEx.Configuration;
using UnityEngine;

namespace HiruzenMod
{
    /// Live config entries bound from the plugin's config file.
    public static class Tuning
    {
        public static ConfigEntry<bool> EnmaInheritItems;

        public static ConfigEntry<bool> Verbose;

        public static ConfigEntry<float> StaffArmor;          // bonus armor while holding the staff
        public static ConfigEntry<float> SwapRewardCooldown;
        public static ConfigEntry<float> EnmaDamageScale;
        public static ConfigEntry<float> WallSpeed;
        public static ConfigEntry<float> WallMinimumAngle;

        public static void Bind(ConfigFile c)
        {
            EnmaInheritItems = c.Bind("Enma", "Inherit Hiruzen items", true,
                "On: Enma copies Hiruzen's items (Engineer-turret model, kept in sync while deployed). Off: Enma scales with level only.");
            EnmaDamageScale = c.Bind("Enma", "Damage scale", 1f,
                "Multiplier on Enma's attack damage (playtest tuning).");
            StaffArmor = c.Bind("Staff Form", "Bonus armor", 30f,
                "Armor while Hiruzen holds the Adamantine Staff (Staff Form).");
            SwapRewardCooldown = c.Bind("Staff Form", "Swap reward cooldown", 3f,
                "Seconds before each swap reward (recall slam, deploy leap-slam) can trigger again. Swapping itself is never blocked.");
            // Values are limited to 2..25.
            WallSpeed = c.Bind("Wall Run", "Speed at base movement", 9f,
                new ConfigDescription("Wall-run speed (m/s) at base movement speed; scales with movement speed.",
                    new AcceptableValueRange<float>(2f, 25f)));
            // Values are limited to −30..0; 0 allows only level or upward travel.
            WallMinimumAngle = c.Bind("Wall Run", "Minimum travel angle", -12f,
                new ConfigDescription("Most downward diagonal (degrees) that keeps him on the wall.",
                    new AcceptableValueRange<float>(-30f, 0f)));
            Verbose = c.Bind("Debug", "Verbose log", false, "Extra log lines for troubleshooting.");
            // Read once at bind time, so toggling the entry later does not change tracing; when
            // off, Trace is left as it was.
            if (Verbose.Value) Combat.Trace = s => Plugin.Log.LogInfo(s);
        }
    }
}
