using System;
using System.Collections.Generic;

namespace BearRiding.Core
{
    /// <summary>
    /// The pieces of bear tack. None must stay 0: an unset ZDO key reads as 0 and means no tack.
    /// The names are baked into prefab, recipe and config names.
    /// </summary>
    public enum TackKind
    {
        None = 0,
        Saddle,
        LightBarding,
        HeavyBarding,
        Saddlebags,
        LightWarHarness,
        HeavyWarHarness
    }

    /// <summary>What armour a piece lays over the bear's coat.</summary>
    public enum Barding { None, Light, Heavy }

    /// <summary>A Bearborn's pelt, numbered as the texts br_pelt_0..2 name them.</summary>
    public enum Pelt { Frost = 0, Night = 1, Honey = 2 }

    /// <summary>What one piece of tack gives its bear at one quality. The default is no tack.</summary>
    public struct TackStats
    {
        public bool Rideable;
        public float MountStamina;
        public float MountStaminaRegen;   // per second
        public float Armor;
        public float HealthBonus;         // a fraction: 0.25 is +25 %
        public float SpeedModifier;       // a fraction: -0.1 is ×0.9
        public bool FireResistant;
        public int BagWidth, BagHeight;
        public int BagSlots => BagWidth * BagHeight;
    }

    /// <summary>Server-side scales on the tack's stats, taken from the config.</summary>
    public sealed class Tuning
    {
        public float ArmorScale = 1f;     // multiplies the armour of barding and harnesses
        public float HealthScale = 1f;    // multiplies their extra health
    }

    /// <summary>What each piece gives, and how parts bind into a war harness.</summary>
    public static class TackRules
    {
        public const int MinQuality = 1, MaxQuality = 5;

        // Per quality 1..5. A saddle gives 140 stamina at quality 1 and 30 more per quality.
        static readonly float[] SaddleStamina = { 140f, 170f, 200f, 230f, 260f };
        static readonly float[] SaddleRegen = { 1.5f, 1.75f, 2f, 2.25f, 2.5f };
        // Light barding keeps the bear's speed; heavy barding gives twice the armour, more
        // health, and slows the bear a little less at each quality.
        static readonly float[] LightArmor = { 8f, 14f, 20f, 26f, 32f };
        static readonly float[] LightHealth = { 0.10f, 0.15f, 0.20f, 0.25f, 0.30f };
        static readonly float[] HeavyArmor = { 16f, 28f, 40f, 52f, 64f };
        static readonly float[] HeavyHealth = { 0.20f, 0.25f, 0.30f, 0.35f, 0.40f };
        static readonly float[] HeavySpeed = { -0.15f, -0.14f, -0.13f, -0.12f, -0.11f };
        // Bags: 4×2 at quality 1 up to 6×4 at quality 5.
        static readonly int[] BagsWide = { 4, 4, 4, 5, 6 };
        static readonly int[] BagsHigh = { 2, 3, 4, 4, 4 };

        public static int ClampQuality(int q) => Math.Max(MinQuality, Math.Min(MaxQuality, q));

        public static bool IsRideable(TackKind k) =>
            k == TackKind.Saddle || k == TackKind.LightWarHarness || k == TackKind.HeavyWarHarness;

        public static bool HasBags(TackKind k) =>
            k == TackKind.Saddlebags || k == TackKind.LightWarHarness || k == TackKind.HeavyWarHarness;

        public static bool IsCombo(TackKind k) => k == TackKind.LightWarHarness || k == TackKind.HeavyWarHarness;

        public static Barding BardingOf(TackKind k)
        {
            switch (k)
            {
                case TackKind.LightBarding: case TackKind.LightWarHarness: return Barding.Light;
                case TackKind.HeavyBarding: case TackKind.HeavyWarHarness: return Barding.Heavy;
                default: return Barding.None;
            }
        }

        /// <summary>The barding bound into a war harness; None for anything else.</summary>
        public static TackKind BardingPart(TackKind combo) =>
            combo == TackKind.LightWarHarness ? TackKind.LightBarding
            : combo == TackKind.HeavyWarHarness ? TackKind.HeavyBarding : TackKind.None;

        /// <summary>The three parts a war harness is bound from: saddle, barding, saddlebags. Empty for anything else.</summary>
        public static TackKind[] Parts(TackKind combo) =>
            IsCombo(combo) ? new[] { TackKind.Saddle, BardingPart(combo), TackKind.Saddlebags } : new TackKind[0];

        /// <summary>
        /// A war harness gives what its three parts give at its quality: the saddle's stamina,
        /// the barding's armour, health, speed and fire resistance, and the bags.
        /// </summary>
        public static TackStats For(TackKind kind, int quality, Tuning t)
        {
            var s = new TackStats();
            int i = ClampQuality(quality) - 1;
            if (IsRideable(kind))
            {
                s.Rideable = true;
                s.MountStamina = SaddleStamina[i];
                s.MountStaminaRegen = SaddleRegen[i];
            }
            Barding bard = BardingOf(kind);
            if (bard != Barding.None)
            {
                bool heavy = bard == Barding.Heavy;
                s.Armor = (heavy ? HeavyArmor[i] : LightArmor[i]) * (t?.ArmorScale ?? 1f);
                s.HealthBonus = (heavy ? HeavyHealth[i] : LightHealth[i]) * (t?.HealthScale ?? 1f);
                s.SpeedModifier = heavy ? HeavySpeed[i] : 0f;
                // Quality 5 is made of flametal and asksvin hide.
                s.FireResistant = i == MaxQuality - 1;
            }
            if (HasBags(kind))
            {
                s.BagWidth = BagsWide[i];
                s.BagHeight = BagsHigh[i];
            }
            return s;
        }

        /// <summary>The same share of health under a new maximum; a full bear stays full.</summary>
        public static float ScaleHealth(float health, float oldMax, float newMax)
        {
            if (oldMax <= 0f) return Math.Min(health, newMax);
            if (health >= oldMax) return newMax;
            return Math.Max(0f, health * newMax / oldMax);
        }

        /// <summary>
        /// The quality a war harness takes from the held copies of its three parts: the highest
        /// quality all three reach, if that is 4 or better; 0 means no combination.
        /// </summary>
        public static int ComboQuality(List<int> a, List<int> b, List<int> c)
        {
            int q = Math.Min(Best(a), Math.Min(Best(b), Best(c)));
            return q >= 4 ? Math.Min(q, MaxQuality) : 0;
        }

        static int Best(List<int> qualities)
        {
            int best = 0;
            if (qualities != null) foreach (int q in qualities) best = Math.Max(best, q);
            return best;
        }

        /// <summary>The index of the cheapest copy that reaches the target quality, or -1.</summary>
        public static int PickPart(List<int> qualities, int target)
        {
            int at = -1;
            if (qualities == null) return at;
            for (int i = 0; i < qualities.Count; i++)
                if (qualities[i] >= target && (at < 0 || qualities[i] < qualities[at])) at = i;
            return at;
        }
    }
}
