using System;

namespace BearRiding.Core
{
    /// <summary>What a bear's size means for its health, toughness, gait and appetite.</summary>
    public static class RideSize
    {
        /// <summary>Max health factor of a tame bear: 1 + k × (size − 1), so 0.6 at ★2 (1.5) gives 1.3.</summary>
        public static float Health(float starSize, float sizeHealth) =>
            1f + sizeHealth * Math.Max(0f, starSize - 1f);

        /// <summary>The share of a hit a tame bear takes: 1 / (1 + k × (size − 1)), so 0.4 at 1.5 gives 0.83.</summary>
        public static float Taken(float starSize, float toughness) =>
            1f / (1f + toughness * Math.Max(0f, starSize - 1f));

        /// <summary>Speed factor while ridden: a little faster when bigger (size^0.25, 1 for a plain bear).</summary>
        public static float Speed(float size) => (float)Math.Pow(Math.Max(0.1f, size), 0.25);

        /// <summary>
        /// Leap factor: the push grows with the square root of the size, so the height of the
        /// leap grows in step with the bear.
        /// </summary>
        public static float Leap(float size) => (float)Math.Sqrt(Math.Max(0.1f, size));

        /// <summary>
        /// Portions a bear eats before it is fed: size^hungerBySize, and hungerPerLevel more for
        /// every level above the first (a level 10 ★2 Bearborn of size 1.95: 1.95 × 1.27 ≈ 2.48).
        /// </summary>
        public static float Appetite(float size, int level, float hungerBySize, float hungerPerLevel) =>
            (float)Math.Pow(Math.Max(0f, size), hungerBySize) * (1f + hungerPerLevel * Math.Max(0, level - 1));

        const float Slack = 1e-3f;

        /// <summary>
        /// One more item eaten. True when the meal is complete; eaten is the new progress: the
        /// items so far, or after a full meal what was eaten past it (1.5 needs two items and
        /// carries 0.5 over). The carry always leaves at least one item for the next meal.
        /// </summary>
        public static bool EatPortion(float eatenSoFar, float appetite, out float eaten)
        {
            float total = Math.Max(0f, eatenSoFar) + 1f;
            if (total < appetite - Slack) { eaten = total; return false; }
            eaten = Math.Max(0f, Math.Min(total - appetite, appetite - 1f));
            return true;
        }

        /// <summary>Whole items still needed to complete the meal, at least one.</summary>
        public static int PortionsLeft(float mealEaten, float appetite) =>
            Math.Max(1, (int)Math.Ceiling(appetite - Math.Max(0f, mealEaten) - Slack));
    }
}
