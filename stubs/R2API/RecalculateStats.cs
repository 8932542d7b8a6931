// Stand-in for the modding API (R2API): the stat hook that adds to a body's stats inside its stat pass.
using RoR2;

namespace R2API
{
    public static class RecalculateStatsAPI
    {
        public class StatHookEventArgs
        {
            public float armorAdd;
        }
        public delegate void StatHookEventHandler(CharacterBody sender, StatHookEventArgs args);
        public static event StatHookEventHandler GetStatCoefficients;
        internal static StatHookEventArgs Collect(CharacterBody body)
        {
            var args = new StatHookEventArgs();
            GetStatCoefficients?.Invoke(body, args);
            return args;
        }
    }
}
