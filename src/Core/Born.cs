using System;

namespace BearRiding.Core
{
    // Born bears: how they are made and how they grow.
    public sealed class BornTuning
    {
        public float XpPerStride = 2f;   // the walking stats
        public float StrideMeters = 25f;
        public float XpPerKill = 15f;
        public float XpScale = 1f;
        public float HealthPerLevel = 0.1f;
        public float DamagePerLevel = 0.05f;
        public float MaxGrowth = 0.3f;
        public float BornHealth = 0.25f;
    }

    // What levels and growth mean, as numbers.
    public static class BornRules
    {
        public const int MaxLevel = 10;

        // Total XP needed to stand at a level, quadratic so the first levels
        // come fast and the last are a journey.
        public static float XpFor(int level)
        {
            // Level is clamped to 1..10. Total XP is 25·(L−1)·L: level 1 is 0, 2 is 50, 3 is 150,
            // 10 is 2250.
            level = Math.Max(1, Math.Min(MaxLevel, level));
            return 25f * (level - 1) * level;
        }

        public static int LevelFor(float xp)
        {
            var level = 1;
            while (level < MaxLevel && xp >= XpFor(level + 1)) level++;
            return level;
        }

        // How far through the current level.
        public static float Progress(float xp)
        {
            var level = LevelFor(xp);
            // At the top level there is nothing left to fill, so progress is full.
            if (level >= MaxLevel) return 1f;
            var from = XpFor(level);
            var to = XpFor(level + 1);
            // XP 100 at level 2 (50 to 150) gives 0.5; the result is clamped to 0..1.
            return Math.Max(0f, Math.Min(1f, (xp - from) / (to - from)));
        }

        // Growth and the stats that climb with it.
        public static float Scale(int level, BornTuning t)
        {
            level = Math.Max(1, Math.Min(MaxLevel, level));
            // Linear from 1.0 at level 1 to 1 + MaxGrowth at level 10; with 0.3 that is 1.3.
            return 1f + t.MaxGrowth * (level - 1) / (MaxLevel - 1);
        }

        public static float HealthFactor(int level, BornTuning t)
        {
            level = Math.Max(1, Math.Min(MaxLevel, level));
            // The born bonus applies from level 1: defaults give 1.25 at level 1 and 2.15 at level
            // 10.
            return 1f + t.BornHealth + t.HealthPerLevel * (level - 1);
        }

        public static float DamageFactor(int level, BornTuning t)
        {
            level = Math.Max(1, Math.Min(MaxLevel, level));
            // Defaults give 1.0 at level 1 and 1.45 at level 10.
            return 1f + t.DamagePerLevel * (level - 1);
        }

        // Walking is XP: each full stride earns XP, the rest carries over.
        public static float XpForWalk(float metres, BornTuning t, out float rest)
        {
            // No distance or no stride length earns nothing; a negative distance carries over as
            // 0.
            if (metres <= 0f || t.StrideMeters <= 0f) { rest = Math.Max(0f, metres); return 0f; }
            var strides = (int)Math.Floor(metres / t.StrideMeters);
            // 60 m with 25 m strides is 2 strides, 4 XP, and 10 m left to add to the next walk.
            rest = metres - strides * t.StrideMeters;
            return strides * t.XpPerStride * t.XpScale;
        }

        // A roll under the chance makes a born bear.
        public static bool IsBorn(double roll, float chance) { return chance > 0f && roll < chance; }
    }
}
