using BearRiding.Core;
using HarmonyLib;
using Jotunn.Utils;
using UnityEngine;

namespace BearRiding.Gameplay
{
    public static class Patches
    {
        /// <summary>
        /// BetterRiding's mount attack controller would otherwise act on the
        /// rider's buttons while a bear is ridden. This mod's own rider input
        /// already owns attack, strike and leap, so BetterRiding only gets in the way.
        /// </summary>
        public static void PatchSoftDependencies(Harmony harmony)
        {
            TryPatch(harmony, "BetterRiding.Behaviour.MountAttackController", "Update",
                "SkipBetterRidingOnBears", prefix: true);
        }

        /// <summary>
        /// Looks the target up by name, so the other mod is never a compile-time reference. A
        /// missing type or method returns quietly. Any other failure is logged as a warning and not
        /// thrown, so one compatibility patch cannot stop the plugin from loading.
        /// </summary>
        private static void TryPatch(Harmony harmony, string typeName, string method, string patch, bool prefix)
        {
            try
            {
                System.Type type = AccessTools.TypeByName(typeName);
                var original = type != null ? AccessTools.Method(type, method) : null;
                if (original == null)
                {
                    return; // the dependency is not installed
                }
                var replacement = new HarmonyMethod(typeof(Patches), patch);
                if (prefix)
                {
                    harmony.Patch(original, prefix: replacement);
                }
                else
                {
                    harmony.Patch(original, postfix: replacement);
                }
                BearRidingPlugin.Log.LogInfo("Compatibility: patched " + typeName + "." + method);
            }
            catch (System.Exception e)
            {
                BearRidingPlugin.Log.LogWarning("Compatibility patch for " + typeName + "." + method
                    + " failed: " + e.Message);
            }
        }

        /// <summary>
        /// Harmony skips the original Update when this returns false. BetterRiding keeps running
        /// when there is no local player or when the controlled doodad is not a bear's saddle.
        /// </summary>
        private static bool SkipBetterRidingOnBears()
        {
            // While a ridable bear is under us, BearRiding owns the keys.
            Player player = Player.m_localPlayer;
            if (player == null)
            {
                return true;
            }
            var sadle = player.GetDoodadController() as Sadle;
            return sadle == null || BearGear.Of(sadle) == null;
        }

        /// <summary>Barding armour of the bear taking the hit, set around Character.RPC_Damage.</summary>
        private static float _armourNow;

        /// <summary>Damage multiplier from the size of the tamed bear taking the hit.</summary>
        private static float _takenNow = 1f;

        /// <summary>Every tameable gets its gear and birth components.</summary>
        [HarmonyPatch(typeof(Tameable), nameof(Tameable.Awake))]
        private static class FitBears
        {
            /// <summary>
            /// This runs before vanilla Awake, so both components are already attached when Awake's
            /// own code runs.
            /// </summary>
            private static void Prefix(Tameable __instance)
            {
                BearGear.Attach(__instance);
                Bearborn.Attach(__instance);
            }
        }

        /// <summary>
        /// This mod's tack used on a tameable: a bear tries to put it on, any
        /// other tameable answers that it is not a bear.
        /// </summary>
        [HarmonyPatch(typeof(Tameable), nameof(Tameable.UseItem))]
        private static class UseTackOnBear
        {
            /// <summary>
            /// Returning false skips vanilla. For non-bears, __result is true, so the tack counts
            /// as handled and vanilla does not act on it too. Items that are not this mod's tack
            /// always go to vanilla.
            /// </summary>
            private static bool Prefix(Tameable __instance, Humanoid user, ItemDrop.ItemData item, ref bool __result)
            {
                var gear = __instance.GetComponent<BearGear>();
                TackKind kind = Items.KindOf(item);
                if (kind == TackKind.None)
                {
                    return true; // not this mod's tack
                }
                if (gear == null)
                {
                    user.Message(MessageHud.MessageType.Center,
                        Lang.T("br_msg_notbear", Lang.L(item.m_shared.m_name)));
                    __result = true;
                    return false;
                }
                __result = gear.TryEquip(user, item);
                return false;
            }
        }

        /// <summary>
        /// An item used on a bear's saddle that vanilla does not take goes to
        /// the bear's gear.
        /// </summary>
        [HarmonyPatch(typeof(Sadle), nameof(Sadle.UseItem))]
        private static class UseTackOnSaddle
        {
            /// <summary>
            /// This only acts when vanilla declined the item, so anything the saddle already
            /// accepts keeps its vanilla handling.
            /// </summary>
            private static void Postfix(Sadle __instance, Humanoid user, ItemDrop.ItemData item, ref bool __result)
            {
                if (__result)
                {
                    return;
                }
                BearGear gear = BearGear.Of(__instance);
                if (gear != null)
                {
                    __result = gear.TryEquip(user, item);
                }
            }
        }

        /// <summary>
        /// The alternative interaction on a bear's saddle takes the tack off
        /// through BearGear.RequestUnequip.
        /// </summary>
        [HarmonyPatch(typeof(Sadle), nameof(Sadle.Interact))]
        private static class SaddleTakeOff
        {
            private static bool Prefix(Sadle __instance, Humanoid character, bool repeat, bool alt, ref bool __result)
            {
                // Only a single alt press takes the tack off. A held (repeat) or plain interaction
                // stays with vanilla.
                if (!alt || repeat)
                {
                    return true;
                }
                BearGear gear = BearGear.Of(__instance);
                if (gear == null)
                {
                    return true;
                }
                if (!__instance.InUseDistance(character))
                {
                    return true; // too far - leave it to vanilla
                }
                gear.RequestUnequip(character);
                __result = true;
                return false;
            }
        }

        /// <summary>
        /// Mount lock: a bear with its bags open, one whose tack cannot be
        /// ridden, or one that is sleeping refuses a new rider.
        /// </summary>
        [HarmonyPatch(typeof(Sadle), nameof(Sadle.RPC_RequestControl))]
        private static class MountOnlyWhenFree
        {
            /// <summary>
            /// Only the owner answers the request; other peers fall through to vanilla. A refusal
            /// sends a false "RequestRespons" to the asking peer.
            /// </summary>
            private static bool Prefix(Sadle __instance, long sender)
            {
                if (!__instance.m_nview.IsOwner())
                {
                    return true;
                }
                BearGear gear = BearGear.Of(__instance);
                if (gear == null)
                {
                    return true;
                }
                bool bagsOpen = gear.BagsOpen;
                var born = gear.GetComponent<Bearborn>();
                if (!bagsOpen && TackRules.IsRideable(gear.Kind)
                    && (born == null || !born.Sleeping))
                {
                    return true; // a ridable whose bags are shut and that is not sleeping is open for asking
                }
                __instance.m_nview.InvokeRPC(sender, "RequestRespons", false);
                return false;
            }
        }

        /// <summary>A bear's bags open only when its tack has bags and nobody rides it.</summary>
        [HarmonyPatch(typeof(Container), nameof(Container.RPC_RequestOpen))]
        private static class BagsShutWhileRidden
        {
            private static bool Prefix(Container __instance, long uid)
            {
                // The container is looked up in the parents, and only the gear's own Bags are
                // gated. Any other container under the bear, and every non-owner, keeps vanilla
                // behaviour.
                BearGear gear = __instance.GetComponentInParent<BearGear>();
                if (gear == null || gear.Bags != __instance || !gear.NView.IsOwner())
                {
                    return true;
                }
                if (TackRules.HasBags(gear.Kind) && !gear.HasRider())
                {
                    return true; // no rider: the bags may open
                }
                // The request is refused when the tack has no bags or the bear has a rider.
                gear.NView.InvokeRPC(uid, "OpenRespons", false);
                return false;
            }
        }

        /// <summary>A modded bear never drops the vanilla saddle item.</summary>
        [HarmonyPatch(typeof(Tameable), nameof(Tameable.DropSaddle))]
        private static class NoVanillaSaddleDrop
        {
            /// <summary>
            /// Skipping the original with false reports that nothing was dropped.
            /// </summary>
            private static bool Prefix(Tameable __instance, ref bool __result)
            {
                if (__instance.GetComponent<BearGear>() == null)
                {
                    return true;
                }
                __result = false;
                return false;
            }
        }

        /// <summary>A bear's saddle names the bear and its tack, with the keys to ride and to take the tack off.</summary>
        [HarmonyPatch(typeof(Sadle), nameof(Sadle.GetHoverText))]
        private static class SaddleHover
        {
            private static void Postfix(Sadle __instance, ref string __result)
            {
                BearGear gear = BearGear.Of(__instance);
                if (gear == null || Player.m_localPlayer == null
                    || !__instance.InUseDistance(Player.m_localPlayer))
                {
                    return;
                }
                TackKind kind = gear.Kind;
                // The take-off key label matches the input scheme: alt keys on a gamepad in
                // non-classic mode, otherwise alt-place.
                string removeKey = ZInput.IsNonClassicFunctionality() && ZInput.IsGamepadActive()
                    ? "$KEY_AltKeys + $KEY_Use"
                    : "$KEY_AltPlace + $KEY_Use";
                __result = Localization.instance.Localize(
                    gear.Tameable.GetHoverName() + " – " + Lang.Name(kind, gear.Quality) + "\n" +
                    "[<color=yellow><b>$KEY_Use</b></color>] " + Lang.T("br_ride") + "\n" +
                    "[<color=yellow><b>" + removeKey + "</b></color>] " +
                        Lang.T("br_takeoff", Lang.L("$" + Lang.Token(kind))));
            }
        }

        /// <summary>A bear's hover text says which tack it wears.</summary>
        [HarmonyPatch(typeof(Tameable), nameof(Tameable.GetHoverText))]
        private static class BearHover
        {
            private static void Postfix(Tameable __instance, ref string __result)
            {
                var gear = __instance.GetComponent<BearGear>();
                if (gear == null || gear.Kind == TackKind.None || string.IsNullOrEmpty(__result))
                {
                    return;
                }
                // The tack line goes right after the first (name) line. With no newline it is
                // appended.
                int cut = __result.IndexOf('\n');
                string line = "\n" + Lang.T("br_wears", Lang.Name(gear.Kind, gear.Quality));
                __result = cut < 0 ? __result + line : __result.Insert(cut, line);
            }
        }

        /// <summary>
        /// When the crosshair is on a bear, the nearest of its tack's hover boxes
        /// along the camera ray becomes the hovered object.
        /// </summary>
        [HarmonyPatch(typeof(Player), nameof(Player.FindHoverObject))]
        private static class HoverTack
        {
            private static void Postfix(ref GameObject hover)
            {
                if (hover == null || GameCamera.instance == null)
                {
                    return;
                }
                var gear = hover.GetComponentInParent<BearGear>();
                if (gear == null || gear.Boxes.Count == 0)
                {
                    return;
                }
                Ray ray = new Ray(GameCamera.instance.transform.position,
                    GameCamera.instance.transform.forward);
                // Only hits in front of the camera (t >= 0) count, and the nearest box wins. With
                // no hit, vanilla's hover is kept.
                float best = float.MaxValue;
                GameObject target = null;
                foreach (HoverBox box in gear.Boxes)
                {
                    float t = box.Hit(ray);
                    if (t >= 0f && t < best)
                    {
                        best = t;
                        target = box.Target;
                    }
                }
                if (target != null)
                {
                    hover = target;
                }
            }
        }

        /// <summary>
        /// Notes the barding armour and, for a tamed bear, the size-based damage
        /// multiplier of the creature taking the hit; both are applied after
        /// resistances and cleared when the hit is done.
        /// </summary>
        [HarmonyPatch(typeof(Character), nameof(Character.RPC_Damage))]
        private static class BardingArmour
        {
            private static void Prefix(Character __instance)
            {
                // Both values are reset first, so a hit on any other creature never inherits the
                // last bear's armour or multiplier.
                _armourNow = 0f;
                _takenNow = 1f;
                if (__instance.m_nview == null || !__instance.m_nview.IsOwner() || __instance.IsPlayer())
                {
                    return;
                }
                BearGear gear = __instance.GetComponent<BearGear>();
                if (gear == null)
                {
                    return;
                }
                _armourNow = gear.Stats.Armor;
                if (__instance.IsTamed())
                {
                    _takenNow = RideSize.Taken(gear.StarSize, Cfg.SizeToughness.Value);
                }
            }

            /// <summary>
            /// A finalizer runs even when RPC_Damage throws, so the values are always cleared when
            /// the hit is done.
            /// </summary>
            private static void Finalizer()
            {
                _armourNow = 0f;
                _takenNow = 1f;
            }
        }

        [HarmonyPatch(typeof(HitData), nameof(HitData.ApplyResistance))]
        private static class ArmourAfterResistance
        {
            /// <summary>
            /// Both values are consumed and reset, so only the first ApplyResistance after the
            /// prefix uses them. The size multiplier is applied before armour, and only when below
            /// 1, so it can only lower damage. Example: 100 damage at 0.8 becomes 80 before armour.
            /// </summary>
            private static void Postfix(HitData __instance)
            {
                if (_takenNow < 1f)
                {
                    __instance.m_damage.Modify(_takenNow);
                }
                if (_armourNow > 0f)
                {
                    __instance.ApplyArmor(_armourNow);
                }
                _armourNow = 0f;
                _takenNow = 1f;
            }
        }

        /// <summary>Barding, and a tamed bear's size, raise its max health.</summary>
        [HarmonyPatch(typeof(Character), nameof(Character.GetMaxHealth))]
        private static class BardingHealth
        {
            /// <summary>
            /// Low priority makes this run after normal-priority postfixes, so it scales their
            /// result. Both factors multiply. Example: 200 base with a 0.25 bonus gives 250; a size
            /// factor of 1.2 then gives 300.
            /// </summary>
            [HarmonyPriority(Priority.Low)]
            private static void Postfix(Character __instance, ref float __result)
            {
                if (__instance.IsPlayer())
                {
                    return;
                }
                BearGear gear = __instance.GetComponent<BearGear>();
                if (gear == null)
                {
                    return;
                }
                float bonus = gear.Stats.HealthBonus;
                if (bonus > 0f)
                {
                    __result *= 1f + bonus;
                }
                if (__instance.IsTamed())
                {
                    __result *= RideSize.Health(gear.StarSize, Cfg.SizeHealth.Value);
                }
            }
        }

        /// <summary>Fire-resistant barding makes the bear resist fire.</summary>
        [HarmonyPatch(typeof(Character), nameof(Character.GetDamageModifiers))]
        private static class FlametalKeepsEmbersOff
        {
            private static void Postfix(Character __instance, ref HitData.DamageModifiers __result)
            {
                if (__instance.IsPlayer())
                {
                    return;
                }
                BearGear gear = __instance.GetComponent<BearGear>();
                if (gear == null || !gear.Stats.FireResistant)
                {
                    return;
                }
                // Normal or weaker becomes resistant; anything stronger stays.
                if (__result.m_fire == HitData.DamageModifier.Normal
                    || __result.m_fire == HitData.DamageModifier.SlightlyWeak
                    || __result.m_fire == HitData.DamageModifier.Weak
                    || __result.m_fire == HitData.DamageModifier.VeryWeak)
                {
                    __result.m_fire = HitData.DamageModifier.Resistant;
                }
            }
        }

        /// <summary>Barding's speed modifier, and a ridden bear's size, change the bear's speed.</summary>
        [HarmonyPatch(typeof(SEMan), nameof(SEMan.ApplyStatusEffectSpeedMods))]
        private static class HeavyPlatesSlow
        {
            /// <summary>
            /// Only non-player characters with gear are scaled. A SpeedModifier of -0.1 gives ×0.9.
            /// The size factor applies only while ridden, and it uses Size where health and damage
            /// use StarSize.
            /// </summary>
            private static void Postfix(SEMan __instance, ref float speed)
            {
                Character self = __instance.m_character;
                if (self == null || self.IsPlayer())
                {
                    return;
                }
                BearGear gear = self.GetComponent<BearGear>();
                if (gear == null)
                {
                    return;
                }
                float barding = gear.Stats.SpeedModifier;
                if (barding != 0f)
                {
                    speed *= 1f + barding;
                }
                if (gear.IsRidden)
                {
                    speed *= RideSize.Speed(gear.Size);
                }
            }
        }

        /// <summary>
        /// The rider's jump and attack keys become the bear's leap and strike,
        /// aimed along the rider's look direction; the rider's own actions are swallowed.
        /// </summary>
        [HarmonyPatch(typeof(Player), nameof(Player.SetControls))]
        private static class RiderControls
        {
            /// <summary>
            /// Running first means later prefixes already see the cleared inputs.
            /// </summary>
            [HarmonyPriority(Priority.First)]
            private static void Prefix(Player __instance, ref bool attack, ref bool attackHold,
                ref bool secondaryAttack, ref bool secondaryAttackHold, ref bool jump, ref bool dodge)
            {
                if (__instance != Player.m_localPlayer)
                {
                    return;
                }
                var sadle = __instance.GetDoodadController() as Sadle;
                if (sadle == null)
                {
                    return;
                }
                BearGear gear = BearGear.Of(sadle);
                if (gear == null)
                {
                    return;
                }
                // Jump and attack in the same frame give both a leap and a strike. The primary
                // attack wins over the secondary.
                Vector3 look = __instance.GetLookDir();
                if (jump)
                {
                    gear.Leap();
                }
                if (attack)
                {
                    gear.Strike(false, look);
                }
                else if (secondaryAttack)
                {
                    gear.Strike(true, look);
                }
                // Every action input is cleared, so the rider never attacks, jumps or dodges while
                // on a bear.
                attack = attackHold = secondaryAttack = secondaryAttackHold = jump = dodge = false;
            }
        }

        /// <summary>
        /// A ridden, tamed bear walks when the saddle asks for walking, and unless
        /// it may fight on its own it stops instead of following its AI whenever
        /// the saddle is not steering it.
        /// </summary>
        [HarmonyPatch(typeof(Sadle), "UpdateRiding")]
        private static class MountObeys
        {
            private static void Postfix(Sadle __instance, ref bool __result)
            {
                BearGear gear = BearGear.Of(__instance);
                if (gear == null || gear.AI == null)
                {
                    return;
                }
                // Walking is set only when the saddle asks for Walk and the character's
                // m_walkSpeed is above its m_speed. Otherwise walking is switched off every frame.
                bool ridden = __instance.isActiveAndEnabled && __instance.HaveValidUser() && gear.Character.IsTamed();
                gear.Character.SetWalk(ridden && __instance.m_speed == Sadle.Speed.Walk
                    && gear.Character.m_walkSpeed > gear.Character.m_speed);
                // This only acts when vanilla did not handle the frame, the bear is ridden and
                // tamed, and fighting on its own is off.
                if (__result || !ridden || Cfg.MountFightsOnItsOwn.Value)
                {
                    return;
                }
                // An attack in progress is not cut off; the bear stops only between attacks.
                // Setting __result to true reports the frame as handled.
                if (!gear.Character.InAttack())
                {
                    gear.AI.StopMoving();
                }
                __result = true;
            }
        }

        /// <summary>A bear's forced ground tilt normal is kept at unit length.</summary>
        [HarmonyPatch(typeof(Character), nameof(Character.UpdateGroundTilt))]
        private static class TiltNormalOfBigBears
        {
            private static void Postfix(Character __instance)
            {
                Vector3 t = __instance.m_groundTiltNormal;
                if (__instance.m_groundTilt == Character.GroundTiltType.None)
                {
                    return; // no tilt
                }
                // A near-zero vector is left alone because normalizing it gives no direction. A
                // squared length within 1e-4 of 1 is already unit. Both cheap checks come before
                // GetComponent.
                if (t.sqrMagnitude < 1e-6f || Mathf.Abs(t.sqrMagnitude - 1f) < 1e-4f)
                {
                    return; // zero, or already a unit normal
                }
                if (__instance.GetComponent<BearGear>() == null)
                {
                    return; // only bears
                }
                __instance.m_groundTiltNormal = t.normalized;
            }
        }

        /// <summary>A ridden bear keeps the upward speed its walking asks for on a slope, up to <see cref="Climb"/>.</summary>
        [HarmonyPatch(typeof(Character), "UpdateWalking")]
        private static class BearsClimb
        {
            public const float Climb = 6f;

            private static void Postfix(Character __instance)
            {
                if (__instance.IsPlayer() || !__instance.IsOnGround() || __instance.m_body == null)
                {
                    return;
                }
                Vector3 wanted = __instance.m_currentVel;
                // Only walking that asks for more than 3 upward counts.
                if (wanted.y <= 3f)
                {
                    return;
                }
                BearGear gear = __instance.GetComponent<BearGear>();
                if (gear == null || !gear.IsRidden)
                {
                    return;
                }
                Vector3 vel = __instance.m_body.linearVelocity;
                // The upward speed is raised, never lowered, and capped at Climb. Example: 8
                // wanted with 2 actual gives 6; 5 wanted with 7 actual stays 7.
                float up = Mathf.Min(wanted.y, Climb);
                if (vel.y < up)
                {
                    __instance.m_body.linearVelocity = new Vector3(vel.x, up, vel.z);
                }
            }
        }

        /// <summary>The local rider on a bear keeps a seated pose: no sideways step, always on the ground.</summary>
        [HarmonyPatch(typeof(Character), "UpdateMotion")]
        private static class RiderSitsStill
        {
            public const float PosePace = 1f;

            private static readonly int ForwardSpeed = ZSyncAnimation.GetHash("forward_speed");
            private static readonly int SidewaySpeed = ZSyncAnimation.GetHash("sideway_speed");
            private static readonly int OnGround = ZSyncAnimation.GetHash("onGround");

            private static void Postfix(Character __instance)
            {
                var player = __instance as Player;
                if (player == null || player != Player.m_localPlayer || !player.IsAttached())
                {
                    return;
                }
                var sadle = player.GetDoodadController() as Sadle;
                if (sadle == null || BearGear.Of(sadle) == null)
                {
                    return;
                }
                ZSyncAnimation zanim = player.m_zanim;
                if (zanim == null)
                {
                    return;
                }
                // Forward speed along the rider's facing is clamped to [-1, 1]. Sideways is
                // zeroed, and onGround is forced true so a leap does not break the seated pose.
                float forward = Vector3.Dot(player.m_body.linearVelocity, player.transform.forward);
                zanim.SetFloat(ForwardSpeed, Mathf.Clamp(forward, -PosePace, PosePace));
                zanim.SetFloat(SidewaySpeed, 0f);
                zanim.SetBool(OnGround, true);
            }
        }

        /// <summary>The local rider is put on the bear's seat before the camera follows.</summary>
        [HarmonyPatch(typeof(GameCamera), "LateUpdate")]
        private static class SnapRiderBeforeCamera
        {
            /// <summary>
            /// This runs before the camera's LateUpdate, so the camera follows the rider already
            /// placed on the seat this frame.
            /// </summary>
            private static void Prefix()
            {
                Player player = Player.m_localPlayer;
                if (player == null || !player.IsAttached())
                {
                    return;
                }
                var sadle = player.GetDoodadController() as Sadle;
                if (sadle == null || BearGear.Of(sadle) == null)
                {
                    return;
                }
                Transform seat = sadle.m_attachPoint;
                // The rider is only moved when attached to this saddle's own attach point.
                if (seat == null || player.GetAttachPoint() != seat)
                {
                    return;
                }
                player.transform.SetPositionAndRotation(seat.position, seat.rotation);
                // The eye rotation is refreshed after the move so the view matches the new
                // transform.
                player.UpdateEyeRotation();
            }
        }

        /// <summary>
        /// While riding a bear the camera base follows the rider's head as fixed
        /// on the bear's body, so the bear's animation does not shake it. For the
        /// first second the head is sampled; after that the point stays put and
        /// the remaining gap to the old offset eases away.
        /// </summary>
        [HarmonyPatch(typeof(GameCamera), "GetCameraBaseOffset")]
        private static class SteadyCameraOnBear
        {
            private static Transform s_seat;
            private static Vector3 s_onBear;
            private static float s_since;
            private static Vector3 s_result;
            private static Vector3 s_left;
            private static bool s_pinned;
            private static int s_frame = -1;

            private static bool Prefix(GameCamera __instance, Player player, ref Vector3 __result)
            {
                BearGear gear = null;
                if (player != null && player == Player.m_localPlayer && player.IsAttached())
                {
                    var sadle = player.GetDoodadController() as Sadle;
                    if (sadle != null)
                    {
                        gear = BearGear.Of(sadle);
                    }
                }
                Transform seat = gear != null ? player.GetAttachPoint() : null;
                if (seat == null)
                {
                    // Clearing the seat when not riding makes the next mount restart the
                    // one-second sampling.
                    s_seat = null;
                    return true;
                }
                // Repeated calls in the same frame for the same seat return the cached value, so
                // the easing below advances once per frame.
                if (s_frame == Time.frameCount && s_seat == seat)
                {
                    __result = s_result;
                    return false;
                }
                Transform body = gear.transform;
                if (seat != s_seat)
                {
                    s_seat = seat;
                    s_since = Time.time;
                    s_pinned = false;
                }
                if (Time.time - s_since < 1f)
                {
                    // For the first second, the head point is stored in the bear's local space
                    // each frame. After that the last sample stays, so bear animation no longer
                    // moves it.
                    s_onBear = body.InverseTransformPoint(player.GetHeadPoint());
                }
                // The offset is raised 0.3 above the fixed head point and taken relative to the
                // rider's position.
                s_result = body.TransformPoint(s_onBear) - player.transform.position + Vector3.up * 0.3f;
                s_frame = Time.frameCount;
                __result = s_result;
                if (Time.time - s_since >= 1f)
                {
                    if (!s_pinned)
                    {
                        // The gap between the old camera offset and the new point is captured
                        // once, when the second ends.
                        s_left = __instance.m_currentBaseOffset - s_result;
                        s_pinned = true;
                    }
                    // The gap decays with a 0.3 s time constant. At 60 fps each frame keeps about
                    // 0.946 of it; after 0.3 s about 37% is left.
                    s_left *= Mathf.Exp(-Time.deltaTime / 0.3f);
                    __instance.m_currentBaseOffset = s_result + s_left;
                    // The base velocity is zeroed so vanilla smoothing adds no motion of its own.
                    __instance.m_offsetBaseVel = Vector3.zero;
                    __result = s_result = __instance.m_currentBaseOffset;
                }
                return false;
            }
        }

        /// <summary>A hungry bear with a big appetite needs several portions before the meal counts.</summary>
        [HarmonyPatch(typeof(Tameable), "OnConsumedItem")]
        private static class BigBearsEatMore
        {
            private static bool Prefix(Tameable __instance)
            {
                BearGear gear = __instance.GetComponent<BearGear>();
                ZNetView nview = __instance.m_nview;
                // Only a hungry bear on its owner is portioned; everything else goes straight to
                // vanilla.
                if (gear == null || nview == null || !nview.IsValid() || !nview.IsOwner() || !__instance.IsHungry())
                {
                    return true;
                }
                ZDO zdo = nview.GetZDO();
                float eaten;
                // Meal progress is kept in the ZDO under Keys.Meal. Vanilla's consumption runs
                // only when EatPortion reports the meal complete; earlier portions are just
                // counted.
                bool fed = RideSize.EatPortion(zdo.GetFloat(Keys.Meal, 0f), gear.Appetite, out eaten);
                zdo.Set(Keys.Meal, eaten);
                return fed;
            }
        }

        /// <summary>A hungry tamed bear with a big appetite says how many portions it still needs.</summary>
        [HarmonyPatch(typeof(Tameable), nameof(Tameable.GetHoverText))]
        private static class MealHover
        {
            /// <summary>
            /// Low priority runs this after BearHover. Both insert at the first newline, so the
            /// meal line ends up above the tack line.
            /// </summary>
            [HarmonyPriority(Priority.Low)]
            private static void Postfix(Tameable __instance, ref string __result)
            {
                BearGear gear = __instance.GetComponent<BearGear>();
                if (gear == null || string.IsNullOrEmpty(__result) || !__instance.IsTamed() || !__instance.IsHungry())
                {
                    return;
                }
                float appetite = gear.Appetite;
                // An appetite of 1 or less, with float tolerance, needs a single portion, so no
                // line is shown.
                if (appetite <= 1.001f)
                {
                    return;
                }
                string line = Lang.T("br_meal_line", RideSize.PortionsLeft(gear.MealEaten, appetite));
                int cut = __result.IndexOf('\n');
                __result = cut < 0 ? __result + "\n" + line : __result.Insert(cut, "\n" + line);
            }
        }

        /// <summary>Mounting a bear shows the riding keys, and the roar key once the bear can roar.</summary>
        [HarmonyPatch(typeof(Player), nameof(Player.StartDoodadControl))]
        private static class RidingHint
        {
            private static void Postfix(Player __instance, IDoodadController shipControl)
            {
                // Hints appear only for the local player and only when enabled in config.
                if (__instance != Player.m_localPlayer || !Cfg.ShowHints.Value)
                {
                    return;
                }
                var sadle = shipControl as Sadle;
                if (sadle == null)
                {
                    return;
                }
                BearGear gear = BearGear.Of(sadle);
                if (gear == null)
                {
                    return;
                }
                var born = gear.GetComponent<Bearborn>();
                string hint = Lang.T("br_hint");
                // The roar key is only hinted once the bear is born, matching the check in
                // Roar.TryRoar.
                if (born != null && born.IsBorn)
                {
                    hint = hint + "  " + Lang.T("br_hint_roar", Cfg.RoarKey.Value.ToString());
                }
                MessageHud.instance?.ShowMessage(MessageHud.MessageType.TopLeft,
                    Localization.instance.Localize(hint), 0, null, false, true);
            }
        }
    }
}
