using BearRiding.Core;
using HarmonyLib;
using UnityEngine;

namespace BearRiding.Gameplay
{
    /// <summary>
    /// Lets a ridden bear break things. Running into a tree or a log chops it, harder the faster the bear
    /// was moving. The bear's own attacks fell trees, and the slam also breaks rocks. Hits are dealt only
    /// on the owner of the bear.
    /// </summary>
    public class BearSmash : MonoBehaviour
    {
        private BearGear _g;
        private float _recentSpeed;

        internal static void Attach(BearGear g)
        {
            // Attaching twice keeps a single component.
            if (g == null || g.GetComponent<BearSmash>() != null) return;
            g.gameObject.AddComponent<BearSmash>()._g = g;
        }

        private bool Active(out float size)
        {
            size = _g != null ? _g.Size : 0;
            // Damage is dealt only by the owning instance of a ridden bear, and only while the
            // BreakTrees setting is on.
            return _g != null && Cfg.BreakTrees.Value && _g.NView != null && _g.NView.IsValid()
                && _g.NView.IsOwner() && _g.IsRidden
                && SmashRules.CanSmash(size, Cfg.Smash);
        }

        private void FixedUpdate()
        {
            if (_g == null || _g.Character == null) return;
            Vector3 v = _g.Character.GetVelocity(); v.y = 0;
            // Keeps the highest recent horizontal speed, falling by 8 m/s each second, so the
            // run-in speed survives the slowdown on impact. For example, 10 m/s drops to 6 after
            // 0.5 s.
            _recentSpeed = Mathf.Max(v.magnitude, _recentSpeed - 8 * Time.fixedDeltaTime);
        }

        private void OnCollisionStay(Collision c)
        {
            try
            {
            if (c.collider == null || !Active(out var size)) return;
            // The lookup searches parents, so hitting a child collider still reaches the object.
            var d = c.collider.GetComponentInParent<IDestructible>();
            if (!IsTree(d)) return;

            float dmg = SmashRules.RunChop(size, _recentSpeed, Cfg.Smash);
            // Damage is checked before Ready, so a touch that would deal nothing does not start
            // the interval.
            if (dmg <= 0 || !Ready(d as Component, 0.6f)) return;

            // Falls back to the nearest point on the collider when no contact is reported.
            var point = c.contactCount > 0 ? c.GetContact(0).point : c.collider.ClosestPoint(transform.position);
            Hit(d, c.collider, point, dmg, 0, size);
            // Halving the remembered speed makes each later hit from the same push weaker unless
            // the bear speeds up again.
            _recentSpeed *= 0.5f;
            }
            catch (System.Exception e) { BearRidingPlugin.Log.LogWarning("Smash: " + e.Message); }
        }

        // Claws and bulk land through the same IDestructible calls as any other hit.
        private void Hit(IDestructible d, Collider col, Vector3 at, float chop, float pick, float size)
        {
            var hit = new HitData { m_point = at, m_dir = transform.forward, m_hitCollider = col, m_toolTier = (short)SmashRules.Tier(size, Cfg.Smash) };
            hit.m_damage.m_chop = chop;
            hit.m_damage.m_pickaxe = pick;
            hit.SetAttacker(_g.Character);
            d.Damage(hit);
        }

        // Running into the same object hits it at most once per interval.
        private bool Ready(Component c, float every)
        {
            int id = c.GetInstanceID();
            if (_nextHit.TryGetValue(id, out var at) && Time.time < at) return false;
            _nextHit[id] = Time.time + every;
            // The whole table is dropped once it holds more than 64 objects, which bounds its
            // size. An object may then be hit again before its interval ends.
            if (_nextHit.Count > 64) _nextHit.Clear();
            return true;
        }

        internal static bool IsTree(IDestructible d) =>
            d is TreeBase || d is TreeLog || (d is Destructible de && de.GetDestructibleType() == DestructibleType.Tree);

        // Mineable rocks, and plain destructibles that a pickaxe can damage at all.
        internal static bool IsRock(IDestructible d) =>
            d is MineRock || d is MineRock5 || (d is Destructible de && de.GetDestructibleType() == DestructibleType.Default && de.m_damages.m_pickaxe != HitData.DamageModifier.Immune);

        private static readonly Collider[] Found = new Collider[128];
        private readonly System.Collections.Generic.Dictionary<int, float> _nextHit =
            new System.Collections.Generic.Dictionary<int, float>();

        // The bear's own attacks: a claw sweep fells the trees it reaches, the slam also breaks rocks.
        [HarmonyPatch(typeof(Attack), nameof(Attack.OnAttackTrigger))]
        private static class StrikeLands
        {
            private static void Postfix(Attack __instance)
            {
                try
                {
                    Character wielder = __instance.m_character;
                    // Players are skipped; only a character carrying BearSmash goes on.
                    if (wielder == null || wielder.IsPlayer()) return;
                    var s = wielder.GetComponent<BearSmash>();
                    if (s == null) return;
                    var weapon = __instance.m_weapon?.m_dropPrefab;
                    // A strike counts as a slam only when its weapon's drop prefab name ends in
                    // "_slam", ignoring case.
                    s.OnStrike(weapon != null && weapon.name.EndsWith("_slam", System.StringComparison.OrdinalIgnoreCase));
                }
                catch (System.Exception e) { BearRidingPlugin.Log.LogWarning("Smash: " + e.Message); }
            }
        }

        internal void OnStrike(bool slam)
        {
            if (!Active(out var size)) return;
            // The mask is built on the first strike and cached for every bear, since it is static.
            // A value of 0 means it has not been built yet.
            if (_mask == 0) _mask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "piece_nonsolid");
            var f = transform.forward;

            // Where the blow lands: the slam close in front with a wide reach, the claws further out at
            // shoulder height with a narrow one.
            Vector3 center = slam
                ? transform.position + f * (1.2f * size) + Vector3.up * (0.6f * size)
                : transform.position + f * (1.7f * size) + Vector3.up * (1f * size);
            float reach = (slam ? 2.0f : 1.1f) * size;

            float chop = slam ? SmashRules.SlamDamage(size, Cfg.Smash) : SmashRules.ClawChop(size, Cfg.Smash);
            float pick = slam ? chop : 0;  // only the slam breaks stone

            // The buffer is shared by all bears and holds at most 128 colliders, so any beyond
            // that are not hit. Only the first n entries are current.
            int n = Physics.OverlapSphereNonAlloc(center, reach, Found, _mask, QueryTriggerInteraction.Ignore);
            var hit = new System.Collections.Generic.HashSet<int>();
            for (int i = 0; i < n; i++)
            {
                var col = Found[i];
                if (col == null) continue;
                var d = col.GetComponentInParent<IDestructible>();
                if (d == null) continue;
                bool tree = IsTree(d);
                bool rock = slam && IsRock(d);
                if (!tree && !rock) continue;
                // Each object is hit once per strike; a MineRock5 is hit once per collider, one per area.
                int key = d is MineRock5 ? col.GetInstanceID() : (d as Component).GetInstanceID();
                if (!hit.Add(key)) continue;
                Hit(d, col, col.ClosestPoint(center), tree ? chop : 0, rock ? pick : 0, size);
            }
        }

        private static int _mask;
    }

    /// <summary>The strings that name a bear thing. RPC names cross the client/server boundary and must be
    /// identical on both; keeping them all here rules out a typo on one side silently severing the link.
    /// The custom-data keys live here too, hashed with GetStableHashCode.</summary>
    public static class Keys
    {
        public const string RpcEquip = "BR_Equip";
        public const string RpcUnequip = "BR_Unequip";
        public const string RpcReturn = "BR_Return";
        public const string RpcMessage = "BR_Message";
        public const string RpcRoar = "BR_Roar";
        public const string RpcXp = "BR_Xp";
        public const string RpcNews = "BR_News";

        /// <summary>
        /// These hashes are the keys in saved custom data. Renaming a string orphans any values
        /// stored under the old key.
        /// </summary>
        public static readonly int Kind = "br_kind".GetStableHashCode();
        public static readonly int Quality = "br_quality".GetStableHashCode();
        public static readonly int CrafterName = "br_crafter".GetStableHashCode();
        public static readonly int CrafterId = "br_crafterid".GetStableHashCode();
        public static readonly int Born = "br_born".GetStableHashCode();
        public static readonly int Pelt = "br_pelt".GetStableHashCode();
        public static readonly int Xp = "br_xp".GetStableHashCode();
        public static readonly int Walked = "br_walked".GetStableHashCode();
        public static readonly int SleepUntil = "br_sleep".GetStableHashCode();
        public static readonly int Blood = "br_blood".GetStableHashCode();
        public static readonly int Meal = "br_meal".GetStableHashCode();
    }

    /// <summary>
    /// A box given in the local frame of a transform, belonging to a target object, used to test whether a
    /// world ray meets it.
    /// </summary>
    internal sealed class HoverBox
    {
        public readonly GameObject Target;
        public readonly Transform Frame;
        public readonly Bounds Box;

        public HoverBox(GameObject target, Transform frame, Bounds box)
        {
            Target = target;
            Frame = frame;
            Box = box;
        }

        /// <summary>Distance at which a world ray first meets the box, in world metres, or -1 when it misses
        /// or the target is gone or inactive.</summary>
        public float Hit(Ray world)
        {
            if (Target == null || Frame == null || !Target.activeInHierarchy) return -1;
            var toLocal = Frame.worldToLocalMatrix;
            var d = toLocal.MultiplyVector(world.direction);
            float scale = d.magnitude;
            // A zero or near-zero scale on the frame leaves no usable direction.
            if (scale < 1e-6f) return -1;
            if (!Box.IntersectRay(new Ray(toLocal.MultiplyPoint3x4(world.origin), d), out float t)) return -1;
            // The Ray constructor normalises d, so t is in local units; dividing by the local
            // length of one world unit turns it into metres. A frame scaled 2x gives scale 0.5, so
            // a local 1 becomes 2 m.
            return t / scale;
        }
    }
}
