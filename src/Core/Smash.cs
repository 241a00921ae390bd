using System;

namespace BearRiding.Core
{
    /// <summary>How big bears break the forest. The defaults match the config's defaults.</summary>
    public sealed class SmashTuning
    {
        public float MinSize = 1.3f;      // from this size on a ridden bear breaks trees and rocks
        public float RunChop = 25f;       // chop per size when running into wood at full speed
        public float ClawChop = 30f;      // chop per size of a claw strike
        public float SlamDamage = 45f;    // chop and pickaxe per size of the slam
    }

    /// <summary>Size to damage and tool tier.</summary>
    public static class SmashRules
    {
        /// <summary>The speed in m/s at which running into wood does its full chop.</summary>
        public const float FullRunSpeed = 6f;
        const float Slack = 1e-3f;   // sizes such as 1.3 and 1.5 sit on the thresholds

        public static bool CanSmash(float size, SmashTuning t) => size >= t.MinSize - Slack;

        /// <summary>
        /// A quarter size step is one tool tier: 1.0 gives 0, 1.3 gives 1, 1.5 gives 2, 1.95
        /// gives 3, and 2.25 or more the top tier 5. Below MinSize it is 0.
        /// </summary>
        public static int Tier(float size, SmashTuning t)
        {
            if (!CanSmash(size, t)) return 0;
            int tier = (int)Math.Floor(4f * (size - 1f) + Slack);
            return Math.Max(1, Math.Min(5, tier));
        }

        /// <summary>
        /// Running into wood: the full chop per size at a run, less when slower, up to half as
        /// much again when faster; nothing below walking pace (1 m/s).
        /// </summary>
        public static float RunChop(float size, float speed, SmashTuning t)
        {
            if (!CanSmash(size, t) || speed <= 1f) return 0f;
            return t.RunChop * size * Math.Min(speed / FullRunSpeed, 1.5f);
        }

        public static float ClawChop(float size, SmashTuning t) => t.ClawChop * size;

        public static float SlamDamage(float size, SmashTuning t) => t.SlamDamage * size;
    }
}
