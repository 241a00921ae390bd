/*
 * Adds a timed roar status effect once vanilla prefabs are ready, lets the local player's ridden
 * bear apply it to nearby enemies, shows the roar's alert effect and camera shake, and raises
 * damage taken by anyone carrying it. TryRoar checks, in order, that the bear is born, off
 * cooldown and has the saddle stamina. It then spends the stamina, sets the cooldown, gives the
 * effect to enemies in range and sends the roar RPC to everybody. The damage prefix finds affected
 * characters by the same name hash the effect was registered under.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;

namespace BearRiding.Gameplay
{
    /// <summary>
    /// A ridden bear roaring at the enemies around it. Every enemy in range gets a
    /// status effect that makes it take more damage. A roar costs the saddle's
    /// stamina and has a cooldown.
    /// </summary>
    public static class Roar
    {
        public const string EffectName = "SE_BearRiding_Roar";
        public static readonly int EffectHash = StringExtensionMethods.GetStableHashCode(EffectName);

        internal static void Init()
        {
            PrefabManager.OnVanillaPrefabsAvailable += AddEffect;
        }

        private static void AddEffect()
        {
            // Unsubscribing here registers the effect only once, even if the event fires again.
            PrefabManager.OnVanillaPrefabsAvailable -= AddEffect;
            var se = ScriptableObject.CreateInstance<StatusEffect>();
            se.name = EffectName;
            se.m_name = "$br_se_roar";
            se.m_tooltip = "$br_se_roar_tt";
            // The duration is read from config at registration time.
            se.m_ttl = Cfg.RoarSeconds.Value;
            ItemManager.Instance.AddStatusEffect(new CustomStatusEffect(se));
        }

        /// <summary>The roar's radius at this bear's size.</summary>
        public static float Radius(float size)
        {
            // The size is clamped to 0.5..3 and then square-rooted, so size 4 gives about 1.73
            // times the configured radius and size 0.25 gives about 0.71 times.
            return Cfg.RoarRadius.Value * Mathf.Sqrt(Mathf.Clamp(size, 0.5f, 3f));
        }

        internal static void TryRoar(BearGear g)
        {
            Player p = Player.m_localPlayer;
            // Only the owner of the bear's network view may roar.
            if (p == null || g == null || !g.NView.IsOwner() || g.Character.IsDead())
            {
                return;
            }
            var born = g.GetComponent<Bearborn>();
            string name = g.Tameable.GetHoverName();
            if (born == null || !born.IsBorn)
            {
                p.Message(MessageHud.MessageType.Center, Lang.T("br_msg_roar_born"));
                return;
            }
            float wait = g.RoarReadyAt - Time.time;
            if (wait > 0f)
            {
                // The remaining wait is rounded up, so 2.1 seconds shows as 3.
                p.Message(MessageHud.MessageType.Center,
                    Lang.T("br_msg_roar_wait", name, Mathf.CeilToInt(wait)));
                return;
            }
            if (g.Saddle.GetStamina() < Cfg.RoarStamina.Value)
            {
                p.Message(MessageHud.MessageType.Center, Lang.T("br_msg_tired", name));
                return;
            }
            // Stamina and cooldown are spent before any targets are looked for, so a roar that
            // reaches no enemy still costs both.
            g.Saddle.UseStamina(Cfg.RoarStamina.Value);
            g.RoarReadyAt = Time.time + Cfg.RoarCooldown.Value;

            int hit = 0;
            // Near is one shared static list, cleared before and after use so it never holds stale
            // characters.
            Near.Clear();
            Character.GetCharactersInRange(g.transform.position, Radius(g.Size), Near);
            foreach (Character c in Near)
            {
                if (c == null || c == g.Character || c.IsPlayer() || c.IsDead())
                {
                    continue;
                }
                if (!BaseAI.IsEnemy(g.Character, c))
                {
                    continue;
                }
                c.GetSEMan().AddStatusEffect(EffectHash, true, 0, 0f);
                hit++;
            }
            Near.Clear();
            // Sent to everybody so every client can show the roar.
            g.NView.InvokeRPC(ZNetView.Everybody, Keys.RpcRoar);
            p.Message(MessageHud.MessageType.Center, Lang.T("br_msg_roar", name, hit));
        }

        /// <summary>Everyone near sees and feels it: the bear's alert effect and a camera shake.</summary>
        internal static void Play(BearGear g)
        {
            if (g == null || g.AI == null)
            {
                return;
            }
            Transform t = g.transform;
            // The effect is raised above the bear by its size.
            g.AI.m_alertedEffects?.Create(t.position + Vector3.up * g.Size, t.rotation, t, 1f);
            // The shake strength scales with size, so size 1 gives 20.
            GameCamera.instance?.AddShake(t.position, 20f * g.Size, 1.2f, false);
        }

        private static readonly List<Character> Near = new List<Character>();

        /// <summary>A character under the roar's effect takes more damage.</summary>
        [HarmonyPatch(typeof(Character), nameof(Character.RPC_Damage))]
        private static class ShakenTakeMore
        {
            /// <summary>
            /// High priority runs this before normal-priority prefixes on the same method.
            /// </summary>
            [HarmonyPriority(Priority.High)]
            private static void Prefix(Character __instance, HitData hit)
            {
                // A failure is only logged, so the hit itself still goes through.
                try
                {
                    if (hit == null || __instance.m_nview == null || !__instance.m_nview.IsOwner())
                    {
                        return;
                    }
                    SEMan sem = __instance.GetSEMan();
                    if (sem != null && sem.HaveStatusEffect(EffectHash))
                    {
                        // With RoarWeaken at 0.25, every damage type is multiplied by 1.25.
                        hit.m_damage.Modify(1f + Cfg.RoarWeaken.Value);
                    }
                }
                catch (Exception e)
                {
                    BearRidingPlugin.Log.LogWarning("Roar: " + e.Message);
                }
            }
        }
    }
}
