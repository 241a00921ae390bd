using System;
using System.Collections.Generic;
using BearRiding.Core;
using HarmonyLib;
using UnityEngine;

namespace BearRiding.Gameplay
{
    /// <summary>
    /// The "born" variant of a bear. The roll is made once per instance and
    /// stored on the ZDO, so every client agrees. A born bear has a tinted
    /// pelt and gains experience. Its level scales size, health and damage.
    /// While tamed, it hibernates instead of dying.
    /// </summary>
    public class Bearborn : MonoBehaviour
    {
        public Character Character { get; private set; }
        public ZNetView NView { get; private set; }
        public Tameable Tameable { get; private set; }
        public MonsterAI AI { get; private set; }

        /// <summary>0 not decided, 1 born, -1 normal. Once, on the ZDO.</summary>
        public int BornState =>
            NView != null && NView.IsValid() ? NView.GetZDO().GetInt(Keys.Born, 0) : 0;
        public bool IsBorn => BornState == 1;

        /// <summary>
        /// Decide writes 0 to 2, and the clamp keeps any other stored value inside that range.
        /// </summary>
        public Pelt Pelt => (Pelt)Mathf.Clamp(NView.GetZDO().GetInt(Keys.Pelt, 0), 0, 2);
        public float Xp => NView != null && NView.IsValid() ? NView.GetZDO().GetFloat(Keys.Xp, 0f) : 0f;
        public int Level => IsBorn ? BornRules.LevelFor(Xp) : 1;
        public bool Sleeping =>
            NView != null && NView.IsValid() && NView.GetZDO().GetLong(Keys.SleepUntil, 0L) > 0L;
        public float SleepLeft
        {
            get
            {
                long until = NView.GetZDO().GetLong(Keys.SleepUntil, 0L);
                if (until <= 0L || ZNet.instance == null) return 0f;
                return Mathf.Max(0f, (float)(new DateTime(until) - ZNet.instance.GetTime()).TotalSeconds);
            }
        }

        // ------------------------------------------------------------------
        // Attaching.
        // ------------------------------------------------------------------

        internal static void Attach(Tameable t)
        {
            try
            {
                // A second call on the same bear returns here, so only one component is ever
                // added. Any exception below leaves the bear without the variant and only logs a
                // warning.
                if (t == null || t.GetComponent<Bearborn>() != null) return;
                if (!Taming.IsBear(Utils.GetPrefabName(t.gameObject))) return;
                var nview = t.GetComponent<ZNetView>();
                if (nview == null || nview.GetZDO() == null) return;
                t.gameObject.AddComponent<Bearborn>().Init(t, nview);
            }
            catch (Exception ex)
            {
                BearRidingPlugin.Log.LogWarning("Bearborn setup failed on " +
                    (t != null ? t.name : "?") + ": " + ex);
            }
        }

        void Init(Tameable t, ZNetView nview)
        {
            Tameable = t;
            NView = nview;
            Character = GetComponent<Character>();
            AI = GetComponent<MonsterAI>();
            // Renderers whose names start with BearRiding or Cube, or that are named exactly
            // Sphere, are never tinted.
            foreach (var r in GetComponentsInChildren<SkinnedMeshRenderer>(true))
            {
                string n = r.name;
                if (n.StartsWith("BearRiding", StringComparison.Ordinal) ||
                    n.StartsWith("Cube", StringComparison.Ordinal) || n == "Sphere") continue;
                _fur.Add(r);
            }
            NView.Register<float>(Keys.RpcXp, RPC_Xp);
            NView.Register<string, int>(Keys.RpcNews, RPC_News);
            // GrowingBlood is non-zero only during a cub's GrowUpdate, so this branch covers the
            // adult spawned by growing up. Blood -1 forces normal; blood 1 rolls with the inherit
            // chance. Only the owner writes, and only while undecided.
            if (GrowingBlood != 0 && NView.IsOwner() && BornState == 0)
                Decide(GrowingBlood > 0 && BornRules.IsBorn(UnityEngine.Random.value,
                                                            Cfg.BearbornInheritChance.Value));
        }

        void Decide(bool born)
        {
            var z = NView.GetZDO();
            // -1 marks the bear as normal, so Update never rolls for it again.
            z.Set(Keys.Born, born ? 1 : -1, false);
            // Integer Range excludes its upper bound, so the pelt is 0, 1 or 2.
            if (born) z.Set(Keys.Pelt, UnityEngine.Random.Range(0, 3), false);
        }

        // ------------------------------------------------------------------
        // Frame work. Look and scale run for everybody; the rest on the owner.
        // ------------------------------------------------------------------

        bool _lookDone;
        Vector3 _baseScale;
        Vector3 _wroteScale;
        bool _hasBaseScale;

        void Update()
        {
            if (NView == null || !NView.IsValid()) return;

            // Undecided bears roll here; a tame one is never made born this way.
            int bornState = BornState;
            if (bornState == 0 && NView.IsOwner())
            {
                // An undecided bear that is already tame is recorded as normal.
                Decide(!Character.IsTamed() && BornRules.IsBorn(UnityEngine.Random.value, Cfg.BearbornChance.Value));
                bornState = BornState;
            }
            if (bornState != 1) return;

            if (!_lookDone) ApplyLook();
            Tint();

            // A scale written by anything else becomes the new base; the level
            // scale is applied on top of it.
            if (!_hasBaseScale || (transform.localScale - _wroteScale).sqrMagnitude > 1e-6f)
            {
                _baseScale = transform.localScale;
                _hasBaseScale = true;
            }
            Vector3 want = _baseScale * BornRules.Scale(Level, Cfg.Born);
            if ((transform.localScale - want).sqrMagnitude > 1e-6f) transform.localScale = want;
            _wroteScale = want;

            // LieDown runs on every client. The sleep timer is owner-only inside UpdateSleep, and
            // returning here stops walking experience while asleep.
            if (Sleeping)
            {
                LieDown();
                UpdateSleep();
                return;
            }
            if (NView.IsOwner() && Character.IsTamed()) UpdateWalk();
        }

        void ApplyLook()
        {
            // Set first, so the look and config are applied once per component.
            _lookDone = true;
            Character.m_name = "$br_bearborn";
            ApplyConfig();
        }

        // ------------------------------------------------------------------
        // Behaviour taken from the configuration.
        // ------------------------------------------------------------------

        internal void ApplyConfig()
        {
            var prefab = ZNetScene.instance != null
                ? ZNetScene.instance.GetPrefab(Utils.GetPrefabName(gameObject)) : null;
            // Configured taming time; a born bear takes half as long again.
            if (Tameable != null)
                Tameable.m_tamingTime = Cfg.TamingMinutes.Value * 60f * (IsBorn ? 1.5f : 1f);
            // Edible food always comes from the unchanged prefab.
            var prefabAI = prefab != null ? prefab.GetComponent<MonsterAI>() : null;
            if (AI != null && prefabAI != null)
                AI.m_consumeItems = prefabAI.m_consumeItems;
            var pc = GetComponent<Procreation>();
            if (pc != null)
            {
                pc.m_maxCreatures = Cfg.MaxBearsNearby.Value;
                pc.m_pregnancyDuration = Cfg.PregnancySeconds.Value;
            }
        }

        // ------------------------------------------------------------------
        // The fur. A tinted material exists once per source material and
        // pelt, not once per bear.
        // ------------------------------------------------------------------

        static readonly int HueId = Shader.PropertyToID("_Hue");
        static readonly int SatId = Shader.PropertyToID("_Saturation");
        static readonly int ValId = Shader.PropertyToID("_Value");

        /// <summary>
        /// Keyed by source material and pelt. Sources maps each tint back to its source, so a pelt
        /// change re-tints the source instead of tinting a tint.
        /// </summary>
        static readonly Dictionary<(Material, Pelt), Material> Tints =
            new Dictionary<(Material, Pelt), Material>();
        static readonly Dictionary<Material, Material> Sources = new Dictionary<Material, Material>();

        readonly List<Renderer> _fur = new List<Renderer>();
        readonly Dictionary<Renderer, Material> _tintedFrom = new Dictionary<Renderer, Material>();

        void Tint()
        {
            Pelt p = Pelt;
            foreach (var r in _fur)
            {
                if (r == null) continue;
                Material current = r.sharedMaterial;
                if (current == null) continue;
                // Already our shared copy of this pelt: one dictionary hit, nothing else.
                if (_tintedFrom.TryGetValue(r, out Material src) &&
                    Tints.TryGetValue((src, p), out Material shared) &&
                    shared == current) continue;
                // One of our own tints is traced back to its source material.
                if (Sources.TryGetValue(current, out Material from)) current = from;

                if (!Tints.TryGetValue((current, p), out Material tinted))
                {
                    tinted = new Material(current)
                    {
                        name = current.name + "_bearborn" + (int)p,
                        hideFlags = HideFlags.DontUnloadUnusedAsset
                    };
                    var (dh, ds, dv) = PeltShift(p);
                    // Only the fields the source shader has are shifted.
                    if (tinted.HasProperty(HueId)) tinted.SetFloat(HueId, current.GetFloat(HueId) + dh);
                    if (tinted.HasProperty(SatId)) tinted.SetFloat(SatId, current.GetFloat(SatId) + ds);
                    if (tinted.HasProperty(ValId)) tinted.SetFloat(ValId, current.GetFloat(ValId) + dv);
                    Tints[(current, p)] = tinted;
                    Sources[tinted] = current;
                }
                _tintedFrom[r] = current;
                var mats = r.sharedMaterials;
                // Only the first material slot is replaced; other slots keep their materials.
                mats[0] = tinted;
                r.sharedMaterials = mats;
            }
        }

        /// <summary>
        /// Returns hue, saturation and value offsets. The default covers pelt 2 (Honey) and any
        /// other value.
        /// </summary>
        internal static (float, float, float) PeltShift(Pelt p)
        {
            switch (p)
            {
                case Pelt.Frost: return (0f, -0.62f, 0.10f);
                case Pelt.Night: return (0f, -0.40f, -0.32f);
                default: return (0.03f, 0.30f, 0.06f);
            }
        }

        // ------------------------------------------------------------------
        // Walking experience: only distance actually walked counts, and only
        // while following a player or ridden.
        // ------------------------------------------------------------------

        Vector3 _lastPos;
        bool _hasLastPos;

        void UpdateWalk()
        {
            Vector3 pos = transform.position;
            // The first sample only records the position and earns nothing.
            if (!_hasLastPos) { _lastPos = pos; _hasLastPos = true; return; }
            float dist = Utils.DistanceXZ(pos, _lastPos);
            _lastPos = pos;
            // Bounded: a teleport or a tiny nudge is not steps.
            if (dist <= 0.001f || dist > 15f) return;
            // Being carried by a ship does not count.
            if (Character.GetStandingOnShip() != null || Character.IsAttachedToShip()) return;
            // On a moving non-kinematic body only the motion relative to it counts.
            var ground = Character.m_lastGroundBody;
            if (ground != null && !ground.isKinematic && Character.IsOnGround())
            {
                // The position delta is replaced by velocity relative to the ground body, measured
                // in XZ, times this frame's time.
                dist = Utils.DistanceXZ(Vector3.zero, Character.GetVelocity() - ground.GetPointVelocity(pos))
                       * Time.deltaTime;
                if (dist <= 0.001f) return;
            }

            var target = AI != null ? AI.GetFollowTarget() : null;
            // Experience is earned only while following a player or while ridden.
            if ((target == null || target.GetComponent<Player>() == null) && !IsRidden()) return;

            var z = NView.GetZDO();
            BornTuning b = Cfg.Born;
            // Whole steps become experience. The leftover distance is kept on the ZDO, so partial
            // steps carry over between frames and between owners.
            float xp = BornRules.XpForWalk(z.GetFloat(Keys.Walked, 0f) + dist, b, out float left);
            z.Set(Keys.Walked, left);
            if (xp > 0f) AddXp(xp);
        }

        bool IsRidden() { var g = GetComponent<BearGear>(); return g != null && g.IsRidden; }

        void RPC_Xp(long sender, float amount)
        {
            // Kill experience arrives here. Only the owner of a tame born bear applies it.
            if (!NView.IsOwner() || !IsBorn || !Character.IsTamed()) return;
            AddXp(amount);
        }

        /// <summary>Owner only. From the kill RPC and the walking loop.</summary>
        internal void AddXp(float amount)
        {
            if (amount <= 0f || !IsBorn) return;
            int before = Level;
            // Read before the experience is written, because BornHealth makes the maximum depend
            // on the level.
            float oldMax = Character.GetMaxHealth();
            NView.GetZDO().Set(Keys.Xp, Xp + amount);
            int now = Level;
            if (now == before) return;
            // Keep the same share of health under the new maximum.
            Character.SetHealth(TackRules.ScaleHealth(Character.GetHealth(), oldMax, Character.GetMaxHealth()));
            NView.InvokeRPC(ZNetView.Everybody, Keys.RpcNews, "br_msg_levelup", now);
        }

        void RPC_News(long sender, string token, int level)
        {
            Player p = Player.m_localPlayer;
            // Only local players within 50 m see the message.
            if (p == null || Vector3.Distance(p.transform.position, transform.position) > 50f) return;
            string name = Tameable != null ? Tameable.GetHoverName() : Lang.T("br_bearborn");
            p.Message(MessageHud.MessageType.Center, Lang.T(token, name, level));
            if (token == "br_msg_levelup" && p.m_skillLevelupEffects != null)
                p.m_skillLevelupEffects.Create(transform.position + Vector3.up * 2f,
                    UnityEngine.Quaternion.identity);
        }

        // ------------------------------------------------------------------
        // Hibernation: a tame born bear sleeps instead of dying.
        // ------------------------------------------------------------------

        /// <summary>
        /// CheckDeath fired. Returns true to make the kill a sleep instead.
        /// Owner-side only.
        /// </summary>
        internal bool TryHibernate()
        {
            // Returning false lets the normal death go ahead.
            if (!Cfg.Hibernation.Value || !IsBorn || !Character.IsTamed() || !NView.IsOwner())
                return false;
            if (Sleeping)
            {
                // A second killing blow while asleep: the bear stays asleep.
                Character.SetHealth(Mathf.Max(1f, Character.GetMaxHealth() * 0.01f));
                return true;
            }
            // A player's killing blow is not turned into sleep.
            var attacker = Character.m_lastHit != null ? Character.m_lastHit.GetAttacker() : null;
            if (attacker != null && attacker.IsPlayer()) return false;

            // Stored as ticks of network time, so every client computes the same SleepLeft. Any
            // value above 0 means asleep; 0 means awake.
            DateTime until = ZNet.instance.GetTime().AddSeconds(Cfg.HibernationSeconds.Value);
            NView.GetZDO().Set(Keys.SleepUntil, until.Ticks);
            Character.SetHealth(Mathf.Max(1f, Character.GetMaxHealth() * 0.01f));
            // Lingering damage effects are removed.
            var sem = Character.GetSEMan();
            // Burning, poison, spirit and smoke are removed so they do not keep running on the
            // sleeping bear.
            foreach (int h in new[] { SEMan.s_statusEffectBurning, SEMan.s_statusEffectPoison,
                                      SEMan.s_statusEffectSpirit, SEMan.s_statusEffectSmoked })
                sem.RemoveStatusEffect(h, true);

            // Nobody sits on a bear that is asleep.
            var gear = GetComponent<BearGear>();
            // If the local player is sitting on this bear's saddle, they are dismounted.
            if (gear != null && gear.IsRidden && Player.m_localPlayer != null)
            {
                var sadle = Player.m_localPlayer.GetDoodadController() as Sadle;
                if (sadle != null && sadle == gear.Saddle) Player.m_localPlayer.StopDoodadControl();
            }
            if (AI != null) AI.Sleep();
            NView.InvokeRPC(ZNetView.Everybody, Keys.RpcNews, "br_msg_hibernate", Level);
            return true;
        }

        /// <summary>
        /// The state hash is for the Animator; the bool hash uses ZSyncAnimation's own hashing.
        /// </summary>
        static readonly int SleepState = Animator.StringToHash("Sleeping");
        static readonly int SleepFlag = ZSyncAnimation.GetHash("sleeping");
        Animator _animator;

        void LieDown()
        {
            if (_animator == null) _animator = GetComponentInChildren<Animator>();
            if (_animator == null || !_animator.isActiveAndEnabled) return;
            // Without a sleeping state the posture is simply skipped.
            if (!_animator.HasState(0, SleepState)) return;
            // Never restart every frame: Play() resets the state's own time.
            if (_animator.GetCurrentAnimatorStateInfo(0).shortNameHash == SleepState ||
                _animator.IsInTransition(0)) return;
            _animator.SetBool(SleepFlag, true);
            // Starts the sleeping state from its beginning.
            _animator.Play(SleepState, 0, 0f);
        }

        void UpdateSleep()
        {
            if (!NView.IsOwner()) return;
            if (AI != null)
            {
                AI.StopMoving();
                if (!AI.IsSleeping()) AI.Sleep();
            }
            if (SleepLeft > 0f) return;
            // Cleared first, so Sleeping turns false and the bear stops hibernating.
            NView.GetZDO().Set(Keys.SleepUntil, 0L);
            // Wakes at 30% of maximum health. Example: 400 gives 120.
            Character.SetHealth(Character.GetMaxHealth() * 0.30f);
            if (AI != null) AI.Wakeup();
            NView.InvokeRPC(ZNetView.Everybody, Keys.RpcNews, "br_msg_wakes", Level);
        }

        // ------------------------------------------------------------------
        // Inheritance when a cub grows up: the cub's blood decides whether
        // the adult may roll as born.
        // ------------------------------------------------------------------

        internal static int GrowingBlood;

        /// <summary>
        /// The Prefix sets the blood for the duration of GrowUpdate. The Finalizer runs even if
        /// GrowUpdate throws, so GrowingBlood always returns to 0 afterwards.
        /// </summary>
        [HarmonyPatch(typeof(Growup), nameof(Growup.GrowUpdate))]
        static class CarryTheBlood
        {
            static void Prefix(Growup __instance)
            {
                if (__instance.GetComponent<BearCub>() == null) return;
                var nv = __instance.GetComponent<ZNetView>();
                // Anything but a stored blood of 1, including an invalid view, counts as -1.
                GrowingBlood = nv != null && nv.IsValid() && nv.GetZDO().GetInt(Keys.Blood, 0) == 1 ? 1 : -1;
            }
            static void Finalizer() { GrowingBlood = 0; }
        }

        /// <summary>Born bear: more health with each level.</summary>
        [HarmonyPatch(typeof(Character), nameof(Character.GetMaxHealth))]
        static class BornHealth
        {
            /// <summary>
            /// Low priority runs after most other postfixes, so the level factor scales their
            /// result.
            /// </summary>
            [HarmonyPriority(Priority.Low)]
            static void Postfix(Character __instance, ref float __result)
            {
                if (__instance.IsPlayer()) return;
                var bornbear = __instance.GetComponent<Bearborn>();
                if (bornbear != null && bornbear.IsBorn)
                    __result *= BornRules.HealthFactor(bornbear.Level, Cfg.Born);
            }
        }

        /// <summary>Born bear: heavier blows from level 2 on.</summary>
        [HarmonyPatch(typeof(Character), nameof(Character.Damage))]
        static class BornDamage
        {
            static void Prefix(HitData hit)
            {
                var attacker = hit != null ? hit.GetAttacker() : null;
                // Blows from players are never scaled, and level 1 deals normal damage.
                if (attacker == null || attacker.IsPlayer()) return;
                var bornbear = attacker.GetComponent<Bearborn>();
                if (bornbear != null && bornbear.IsBorn && bornbear.Level > 1)
                    hit.m_damage.Modify(BornRules.DamageFactor(bornbear.Level, Cfg.Born));
            }
        }

        /// <summary>Nothing reaches a sleeping bear through the network either.</summary>
        [HarmonyPatch(typeof(Character), nameof(Character.RPC_Damage))]
        static class NoHarmWhileSleeping
        {
            /// <summary>
            /// Runs ahead of other prefixes. Returning false skips the damage for a sleeping bear.
            /// </summary>
            [HarmonyPriority(Priority.First)]
            static bool Prefix(Character __instance)
            {
                var b = __instance.GetComponent<Bearborn>();
                return b == null || !b.Sleeping;
            }
        }

        /// <summary>Local DoT ticks go through ApplyDamage, not RPC_Damage.</summary>
        [HarmonyPatch(typeof(Character), nameof(Character.ApplyDamage))]
        static class NoTicksWhileSleeping
        {
            static bool Prefix(Character __instance)
            {
                var b = __instance.GetComponent<Bearborn>();
                return b == null || !b.Sleeping;
            }
        }

        /// <summary>
        /// A born bear that has just grown up starts at full health.
        /// </summary>
        [HarmonyPatch(typeof(Character), nameof(Character.SetLevel))]
        static class GrownBearbornAtFullHealth
        {
            static void Postfix(Character __instance)
            {
                // Acts only while a cub is growing up, and only on the owner.
                if (GrowingBlood == 0 || __instance.m_nview == null || !__instance.m_nview.IsOwner()) return;
                var b = __instance.GetComponent<Bearborn>();
                if (b != null && b.IsBorn) __instance.SetHealth(__instance.GetMaxHealth());
            }
        }

        /// <summary>
        /// All deaths run through CheckDeath; a born tame bear may sleep instead.
        /// </summary>
        [HarmonyPatch(typeof(Character), nameof(Character.CheckDeath))]
        static class SleepInsteadOfDeath
        {
            static bool Prefix(Character __instance)
            {
                // Only a living non-player at zero health or below is considered; everything else
                // takes the normal path.
                if (__instance.IsDead() || __instance.GetHealth() > 0f || __instance.IsPlayer()) return true;

                var b = __instance.GetComponent<Bearborn>();
                // A true result from TryHibernate skips CheckDeath, so the bear does not die.
                return b == null || !b.TryHibernate();
            }
        }

        /// <summary>A sleeping bear's AI stands still.</summary>
        [HarmonyPatch(typeof(MonsterAI), nameof(MonsterAI.UpdateAI))]
        static class StillWhileSleeping
        {
            static bool Prefix(MonsterAI __instance, ref bool __result)
            {
                var b = __instance.GetComponent<Bearborn>();
                if (b == null || !b.Sleeping) return true;
                __instance.StopMoving();
                // The result is set explicitly because the skipped method would otherwise leave it
                // false.
                __result = true;
                return false;
            }
        }

        /// <summary>A tame born bear that lands the killing blow gains experience.</summary>
        [HarmonyPatch(typeof(Character), nameof(Character.OnDeath))]
        static class KillXp
        {
            static void Prefix(Character __instance)
            {
                try
                {
                    // Tame victims give no experience.
                    if (__instance.IsPlayer() || __instance.IsTamed() || __instance.m_lastHit == null) return;
                    Character attacker = __instance.m_lastHit.GetAttacker();
                    if (attacker == null || attacker == __instance || !attacker.IsTamed()) return;
                    Bearborn b = attacker.GetComponent<Bearborn>();
                    if (b == null || !b.IsBorn) return;
                    BornTuning c = Cfg.Born;
                    // Sent to the bear's owner, who applies it in RPC_Xp. Example: 10 per kill
                    // with scale 1.5 gives 15.
                    b.NView.InvokeRPC(Keys.RpcXp, c.XpPerKill * c.XpScale);
                }
                catch (Exception ex) { BearRidingPlugin.Log.LogWarning("Kill experience: " + ex.Message); }
            }
        }

        /// <summary>
        /// Adds the born bear's own line to the tame's hover text.
        /// </summary>
        [HarmonyPatch(typeof(Tameable), "GetHoverText")]
        static class BornHover
        {
            [HarmonyPriority(Priority.Low)]
            static void Postfix(Tameable __instance, ref string __result)
            {
                var b = __instance.GetComponent<Bearborn>();
                // An empty hover text is left unchanged.
                if (b == null || !b.IsBorn || string.IsNullOrEmpty(__result)) return;
                string extra;
                if (b.Sleeping)
                    extra = Lang.T("br_born_sleep", Mathf.CeilToInt(b.SleepLeft));
                else if (!__instance.IsTamed())
                    extra = Lang.T("br_bearborn") + " · " + Lang.T("br_pelt_" + (int)b.Pelt);
                else
                {
                    int level = b.Level;
                    // At the cap no next threshold is shown.
                    string next = level >= BornRules.MaxLevel ? Lang.T("br_born_max")
                        : Lang.T("br_born_xp", Mathf.FloorToInt(b.Xp), Mathf.RoundToInt(BornRules.XpFor(level + 1)));
                    extra = Lang.T("br_born_line", level, next);
                }
                // Our line goes right after the first line.
                int nl = __result.IndexOf('\n');
                // Inserting at the first newline puts the line second. Example: "Bear\nFollowing"
                // becomes "Bear\nextra\nFollowing".
                __result = nl < 0 ? __result + "\n" + extra : __result.Insert(nl, "\n" + extra);
            }
        }
    }
}
