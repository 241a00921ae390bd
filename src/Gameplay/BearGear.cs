/*
 * Gives a tameable bear tack that can be ridden and packed: a saddle and a bags container built as
 * child objects, and a look that follows the tack kind and quality stored on the bear's ZDO.
 * Update reads that stored kind and quality every frame and calls Show only when they differ from
 * what was last shown. Show then retunes saddle stamina, bag size, the saddle flag, fur and hover
 * boxes. Any client may ask to equip or unequip through RPCs, but only the ZDO owner writes the
 * tack keys, and a refused piece is sent back to the asker. Leap and Strike spend saddle stamina
 * only once the action has gone off, and death drops the tack and the bag contents.
 */
using System;
using System.Collections.Generic;
using BearRiding.Core;
using BearRiding.Visual;
using BepInEx.Logging;
using Jotunn.Managers;
using UnityEngine;

namespace BearRiding.Gameplay
{
    /// <summary>
    /// Rides and packs on any tameable bear: the physical saddle and bags and barding, and the
    /// kind and quality of the fitted tack stored on the saved ZDO.
    /// </summary>
    public class BearGear : MonoBehaviour
    {
        /// <summary>
        /// Every BearGear that got through Init. Init adds the instance as its last step and
        /// OnDestroy removes it.
        /// </summary>
        public static readonly List<BearGear> All = new List<BearGear>();
        public const string RideAnimation = "attach_lox";
        public const float SeatHeight = 0.12f;

        public Character Character { get; private set; }
        public Humanoid Humanoid { get; private set; }
        public Tameable Tameable { get; private set; }
        public ZNetView NView { get; private set; }
        public MonsterAI AI { get; private set; }
        public Sadle Saddle { get; private set; }
        public Container Bags { get; private set; }
        public BodyRig Rig { get; private set; }
        /// <summary>
        /// Starts at -1 so that the first Update finds a difference from the stored kind and calls
        /// Show, even for a bear with no tack (None).
        /// </summary>
        public TackKind ShownKind { get; private set; } = (TackKind)(-1);
        public int ShownQuality { get; private set; }
        /// <summary>
        /// The tack model currently built on the bear. BuildLook destroys and replaces it.
        /// </summary>
        GameObject _look;
        GameObject _saddleGo;
        /// <summary>
        /// Child objects that the bags and barding hover boxes point at. They are recreated on
        /// every BuildLook.
        /// </summary>
        TackPart _bagsPart;
        TackPart _bardingPart;
        /// <summary>
        /// Hover regions over the worn parts. BuildLook clears and refills them each time the look
        /// changes.
        /// </summary>
        internal readonly List<HoverBox> Boxes = new List<HoverBox>();
        /// <summary>
        /// Alternates between 0 and 1 so that successive non-slam strikes use claws, then bite.
        /// </summary>
        int _strikeAlt;

        /// <summary>
        /// Launch a hop whose forward push grows with how fast the bear is already moving.
        /// Stamina is only spent if the jump actually went off.
        /// </summary>
        public bool Leap()
        {
            // Only the owner moves the bear. A leap is also refused in the air, mid-attack or when
            // dead.
            if (!NView.IsOwner() || Character.IsDead() || !Character.IsOnGround() ||
                Character.InAttack())
            {
                return false;
            }

            float stamina = Cfg.LeapStamina.Value;
            if (Saddle.GetStamina() < stamina)
            {
                Tired();
                return false;
            }

            // Character.Jump reads its forces from these fields, so they are swapped in for this
            // one jump and restored straight after. Ordinary jumps keep their usual strength.
            float forwardWas = Character.m_jumpForceForward;
            float upWas      = Character.m_jumpForce;
            float speed      = Character.GetVelocity().magnitude;
            // Example, with RideSize.Speed(Size) = 1: standing still gives 0.35 of the full
            // forward push, a speed of 3 gives 0.85, and any speed of 3.9 or more is clamped to 1.
            float scale      = RideSize.Leap(Size);

            // Scaled by the bear, and by how fast they are moving: standing still gives the
            // small hop, a flat out run the long jump.
            Character.m_jumpForceForward = Cfg.LeapForward.Value * scale
                                         * Mathf.Clamp01(0.35f + speed / (6f * RideSize.Speed(Size)));
            Character.m_jumpForce        = Cfg.LeapUp.Value * scale;

            // Vertical velocity is compared before and after the call instead of trusting that the
            // jump happened. A rise of more than 0.5 counts as a leap, and only then is stamina
            // spent.
            Vector3 velocityBefore = Character.GetVelocity();
            Character.Jump(true);
            Character.m_jumpForceForward = forwardWas;
            Character.m_jumpForce        = upWas;

            bool went = Character.GetVelocity().y > velocityBefore.y + 0.5f;
            if (went)
            {
                Saddle.UseStamina(stamina);
            }

            return went;
        }

        /// <summary>
        /// Shows a centred message naming the bear. Does nothing when there is no local player.
        /// </summary>
        void Tired()
        {
            Player p = Player.m_localPlayer;
            if (p != null)
            {
                p.Message(MessageHud.MessageType.Center,
                          Lang.T("br_msg_tired", Tameable.GetHoverName()));
            }
        }
        public TackKind Kind
        {
            get
            {
                // Reads None when the view is missing or invalid. The stored int is cast without a
                // check. This code writes it only through RPC_Equip, after Enum.IsDefined, or as 0
                // in Clear and OnDeath.
                if (NView == null || !NView.IsValid()) return TackKind.None;
                return (TackKind)NView.GetZDO().GetInt(Keys.Kind);
            }
        }

        /// <summary>The quality of the fitted tack, clamped to the valid range.</summary>
        public int Quality
        {
            get
            {
                // Falls back to 1 both when the view is invalid and when no quality has been
                // stored.
                if (NView == null || !NView.IsValid()) return 1;
                return TackRules.ClampQuality(NView.GetZDO().GetInt(Keys.Quality, 1));
            }
        }

        /// <summary>
        /// Worked out fresh on every read from the stored kind, quality and current config. Nothing
        /// is cached.
        /// </summary>
        public TackStats Stats { get { return TackRules.For(Kind, Quality, Cfg.Current); } }

        public bool IsRidden
        {
            get
            {
                // Uses the saddle's cached user check. HasRider recalculates it against the ZDO
                // instead.
                return Saddle != null && Saddle.isActiveAndEnabled && Saddle.HaveValidUser();
            }
        }

        /// <summary>The bear's apparent size, read from its transform scale.</summary>
        public float Size { get { return transform.localScale.x; } }

        /// <summary>
        /// The bear's size with the scale of its star level taken back out.
        /// </summary>
        public float StarSize
        {
            get
            {
                // A born bear is divided back by its star scale. For example, a size of 1.5 with
                // BornRules.Scale giving 1.25 yields 1.2. Any other bear returns Size unchanged.
                var bear = GetComponent<Bearborn>();
                return bear != null && bear.IsBorn
                    ? Size / BornRules.Scale(bear.Level, Cfg.Born)
                    : Size;
            }
        }

        /// <summary>The most food the bear is still willing to hold: a star bear eats more.</summary>
        public float Appetite
        {
            get
            {
                // Bears without a born Bearborn count as level 1.
                var bear = GetComponent<Bearborn>();
                return RideSize.Appetite(Size,
                    bear != null && bear.IsBorn ? bear.Level : 1,
                    Cfg.HungerBySize.Value, Cfg.HungerPerLevel.Value);
            }
        }

        /// <summary>
        /// How far through this meal of food the bear is, as stored on the ZDO.
        /// </summary>
        public float MealEaten
        {
            get
            {
                // Reads 0 when no valid view exists or no value has been stored.
                return NView != null && NView.IsValid()
                    ? NView.GetZDO().GetFloat(Keys.Meal, 0f)
                    : 0f;
            }
        }

        internal float RoarReadyAt;

        /// <summary>
        /// Reached only from Update while the local player sits in this saddle. TakeInput keeps the
        /// key from firing while input is taken elsewhere.
        /// </summary>
        void RoarKey()
        {
            Player p = Player.m_localPlayer;
            if (!Cfg.RoarKey.Value.IsDown() || !p.TakeInput()) return;
            Roar.TryRoar(this);
        }
        /// <summary>
        /// The last health factor applied. It is 0 until the first KeepHealthShare, which then only
        /// records a value without rescaling health.
        /// </summary>
        float _bulk;

        void KeepHealthShare()
        {
            // Untamed bears use a factor of 1. When the factor changes, the owner treats max /
            // bulk * _bulk as the old maximum. For example, a max of 300 with a new factor of 1.5
            // and an old one of 1.2 gives 240, and current health is rescaled from 240 to 300.
            float bulk = Character.IsTamed() ? RideSize.Health(StarSize, Cfg.SizeHealth.Value) : 1f;
            if (_bulk > 0f && Mathf.Abs(bulk - _bulk) > 0.001f && NView.IsOwner())
            {
                float max = Character.GetMaxHealth();
                Character.SetHealth(TackRules.ScaleHealth(Character.GetHealth(), max / bulk * _bulk, max));
            }
            // Recorded on every client, not only the owner, so that a later change is measured
            // from the latest factor.
            _bulk = bulk;
        }

        /// <summary>
        /// Whether the bags are in use by anyone, or open in the local inventory window.
        /// </summary>
        internal bool BagsOpen
        {
            get
            {
                return Bags != null && (Bags.IsInUse() ||
                    (InventoryGui.instance != null && InventoryGui.IsVisible() &&
                     InventoryGui.instance.m_currentContainer == Bags));
            }
        }

        /// <summary>
        /// Reread the bags from the ZDO. The stored revision is invalidated first so that the
        /// load is not skipped.
        /// </summary>
        internal void ReloadBags()
        {
            // Skipped while the bags are marked in use, so the contents are not reloaded while
            // they are in use. Setting m_lastRevision to uint.MaxValue stops Load from treating
            // the stored data as already read.
            if (Bags == null || Bags.m_inUse) return;
            Bags.m_lastRevision = uint.MaxValue;
            Bags.Load();
        }

        public static BearGear Of(Component c)
        {
            // Searches the parents, so a component on the saddle, the bags or a tack part resolves
            // to its bear.
            return c == null ? null : c.GetComponentInParent<BearGear>();
        }

        /// <summary>
        /// Fits a bear at most once. It requires the prefab to be a bear for Taming.IsBear, a view
        /// with a ZDO, and a Humanoid character, whose weapons Strike uses. Failures are logged,
        /// never thrown.
        /// </summary>
        internal static void Attach(Tameable t)
        {
            try
            {
                if (t == null || t.GetComponent<BearGear>() != null) return;
                if (!Taming.IsBear(Utils.GetPrefabName(t.gameObject))) return;

                ZNetView view = t.GetComponent<ZNetView>();
                if (view == null || view.GetZDO() == null) return;
                if (!(t.GetComponent<Character>() is Humanoid)) return;

                BearGear gear = t.gameObject.AddComponent<BearGear>();
                gear.Init(t, view);
                BearSmash.Attach(gear);
            }
            catch (Exception ex)
            {
                BearRidingPlugin.Log.LogWarning($"Could not fit tack to {(t != null ? t.name : "?")}: {ex}");
            }
        }

        /// <summary>
        /// The order matters. Rig must exist before BuildSaddle asks it for frames, and the fur
        /// mesh is captured before any trimming so that _furFull holds the uncut coat.
        /// </summary>
        void Init(Tameable t, ZNetView nview)
        {
            Tameable = t;
            NView = nview;
            Character = GetComponent<Character>();
            Humanoid = Character as Humanoid;
            AI = GetComponent<MonsterAI>();
            Rig = new BodyRig(transform);

            // Include inactive children so the fur is found on the bear's very first frame.
            foreach (SkinnedMeshRenderer skin in GetComponentsInChildren<SkinnedMeshRenderer>(true))
            {
                // The fur is found by its renderer name. If several renderers share that name, the
                // last one wins.
                if (skin.name == FurCut.FurRenderer) _fur = skin;
            }
            if (_fur != null) _furFull = _fur.sharedMesh;

            // The saddle and bags are built before being handed to the tameable and before the RPC
            // handlers that use them are registered.
            BuildSaddle();
            BuildBags();

            // The tameable treats the bear's own saddle as its mount saddle.
            t.m_saddle = Saddle;
            GameObject sadItem = Items.Prefab(TackKind.Saddle);
            if (sadItem != null) t.m_saddleItem = sadItem.GetComponent<ItemDrop>();
            t.m_dropSaddleOnDeath = false;  // our tack, not the real lox saddle

            Character.m_onDeath += OnDeath;

            // Equip and return both carry the same package of kind, quality, crafter name and
            // crafter id. Unequip carries the user's position, which sets the direction of the
            // drop. Message carries either a bare text key or "key|token".
            NView.Register<ZPackage>(Keys.RpcEquip, RPC_Equip);
            NView.Register<Vector3>(Keys.RpcUnequip, RPC_Unequip);
            NView.Register<ZPackage>(Keys.RpcReturn, RPC_Return);
            NView.Register<string>(Keys.RpcMessage, RPC_Message);

            // Each receiving client plays the roar itself.
            NView.Register(Keys.RpcRoar, _ => Roar.Play(this));

            All.Add(this);
        }

        void BuildSaddle()
        {
            _saddleGo = new GameObject("BearRiding_Saddle");
            _saddleGo.SetActive(false);  // Sadle.Awake requires the prefab inactive at attach time
            _saddleGo.transform.SetParent(transform, false);
            _saddleGo.layer = gameObject.layer;

            // The seat sits on top of the back, just behind the shoulders.
            Transform frame = Rig.Frame("Spine_02", "BearRiding_Seat");
            var attach = new GameObject("attachpoint").transform;
            attach.SetParent(frame, false);
            // This is the top of the resting body 0.45 behind the frame origin, or 2.3 without a
            // rest body. The seat goes SeatHeight above it, so the fallback puts it at 2.42.
            float hump = Rig.Rest != null ? Rig.Rest.TopAt(-0.45f) : 2.3f;
            attach.localPosition = new Vector3(0f, hump + SeatHeight, -0.45f);
            attach.localRotation = Quaternion.identity;

            var s = _saddleGo.AddComponent<Sadle>();
            s.m_attachPoint = attach;
            s.m_attachAnimation = RideAnimation;

            // Where the rider is put down on dismounting.
            s.m_detachOffset = new Vector3(-1.7f, -1.4f, 0f);
            // A starting range. FitReach replaces it every frame from the seat height and the
            // bear's radius.
            s.m_maxUseRange = 5f;
            s.m_hoverText = "$" + Lang.Token(TackKind.Saddle);
            // These values hold until the first Show, which overwrites max stamina, regen, hungry
            // regen and run drain from the tack stats. Swim drain is never changed after this.
            s.m_maxStamina = 140f;
            s.m_runStaminaDrain = 1f;
            s.m_swimStaminaDrain = 3f;
            s.m_staminaRegen = 1f;
            s.m_staminaRegenHungry = 0.5f;

            // Drown effects are copied from the Lox prefab's saddle when the scene can provide it.
            // Otherwise they are left unset.
            Sadle lox = LoxSaddle();
            if (lox != null)
            {
                s.m_drownEffects = lox.m_drownEffects;
            }
            // The mount icon is taken from the TrophyBjorn item, when ObjectDB has it.
            GameObject bjorn = ObjectDB.instance != null
                ? ObjectDB.instance.GetItemPrefab("TrophyBjorn") : null;
            if (bjorn != null)
            {
                s.m_mountIcon = bjorn.GetComponent<ItemDrop>().m_itemData.GetIcon();
            }
            Saddle = s;

            // The object is activated only after every field is set, so Sadle's Awake runs with
            // the finished configuration.
            _saddleGo.SetActive(true);
        }

        /// <summary>
        /// Returns null when there is no scene, no Lox prefab, or no Tameable on it.
        /// </summary>
        static Sadle LoxSaddle()
        {
            GameObject lox = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab("Lox") : null;
            Tameable loxTame = lox != null ? lox.GetComponent<Tameable>() : null;
            return loxTame != null ? loxTame.m_saddle : null;
        }

        void BuildBags()
        {
            GameObject root = new GameObject("BearRiding_Bags");
            root.SetActive(false);  // Container.Awake requires the prefab inactive at attach time
            root.transform.SetParent(transform, false);

            var chest = root.AddComponent<Container>();
            // Points the container at the bear's own network view, so the bag contents live with
            // the bear and not on a view of their own.
            chest.m_rootObjectOverride = NView;
            chest.m_name = "$" + Lang.Token(TackKind.Saddlebags);
            // A starting size of 6 by 4. Show resizes the bags whenever the worn tack gives them
            // slots.
            chest.m_width = 6;
            chest.m_height = 4;

            GameObject woodChest = ZNetScene.instance != null
                ? ZNetScene.instance.GetPrefab("piece_chest_wood") : null;
            Container model = woodChest != null ? woodChest.GetComponent<Container>() : null;
            // Background and open and close effects are borrowed from the wooden chest when that
            // prefab is available.
            if (model != null)
            {
                chest.m_bkg = model.m_bkg;
                chest.m_openEffects = model.m_openEffects;
                chest.m_closeEffects = model.m_closeEffects;
            }

            root.SetActive(true);
            Bags = chest;
        }

        void OnDestroy()
        {
            All.Remove(this);
        }

        void Update()
        {
            // An invalid view means no ZDO to read, so nothing is refreshed.
            if (NView == null || !NView.IsValid()) return;

            TackKind kind = Kind;
            int quality = Quality;
            // The look is rebuilt only when the stored kind or quality changes, not every frame.
            if (kind != ShownKind || quality != ShownQuality) Show(kind, quality);

            // Runs even on a bear with no tack, so an open bags window still gets closed.
            if (Bags != null) GuardBags(kind);

            if (Saddle != null && Saddle.m_attachPoint != null) FitReach();

            KeepHealthShare();

            // Roar input is read only on the client whose player sits in this bear's saddle.
            if (Player.m_localPlayer != null && IsRidden &&
                Player.m_localPlayer.GetDoodadController() as Sadle == Saddle)
            {
                RoarKey();
            }
        }

        /// <summary>
        /// Fit the saddle's use range to the height of the seat and the bear's girth, never
        /// below five.
        /// </summary>
        void FitReach()
        {
            // Example: with a seat 2.5 up and a radius of 1, the reach is sqrt(2.5² + 2.5²) + 1 ≈
            // 4.54, which is raised to 5. With a seat 4 up and a radius of 1.5, sqrt(16 + 9) + 1 =
            // 6.
            float dy = Saddle.m_attachPoint.position.y - transform.position.y;
            float dz = Character.GetRadius() + 1.5f;
            float reach = Mathf.Max(5f, Mathf.Sqrt(dy * dy + dz * dz) + 1f);
            // Changes of 0.05 or less are ignored so the range is not rewritten every frame.
            if (Mathf.Abs(Saddle.m_maxUseRange - reach) > 0.05f)
            {
                Saddle.m_maxUseRange = reach;
            }
        }

        /// <summary>
        /// Only the owner may hold the bags open: anywhere else lets go of them and closes the
        /// window. The window is also closed once the bear no longer wears bags.
        /// </summary>
        void GuardBags(TackKind kind)
        {
            // Open means the local inventory window is currently showing this bear's bags.
            bool open = InventoryGui.instance != null && InventoryGui.IsVisible() &&
                InventoryGui.instance.m_currentContainer == Bags;

            // A client that is not the owner drops its in-use claim and resets the revision, so
            // the next open reloads from the ZDO.
            if (Bags.m_inUse && !NView.IsOwner())
            {
                Bags.m_inUse = false;
                Bags.m_lastRevision = uint.MaxValue;
                if (open) InventoryGui.instance.Hide();
            }
            else if (open && !TackRules.HasBags(kind))
            {
                // The tack has changed to one without bags while the window was open.
                InventoryGui.instance.Hide();
            }
        }

        /// <summary>True while somebody is sitting astride this bear as it stands now.</summary>
        internal bool HasRider()
        {
            // The ZDO user id is checked first. If it is 0, nobody is seated and the recalculation
            // is skipped.
            if (Saddle == null || NView == null || !NView.IsValid()) return false;
            if (NView.GetZDO().GetLong(ZDOVars.s_user) == 0L) return false;
            // Recalculates the user check so that the answer reflects the ZDO right now, and not
            // the value IsRidden would report.
            Saddle.CalculateHaveValidUser();
            return Saddle.HaveValidUser();
        }

        void Show(TackKind kind, int quality)
        {
            // The shown values are recorded first, so Update stops calling Show for this kind and
            // quality even if a later step throws.
            ShownKind = kind;
            ShownQuality = quality;
            TackStats stats = TackRules.For(kind, quality, Cfg.Current);

            if (Saddle != null)
            {
                // Max stamina never drops below 1. Hungry regen is always half of normal regen.
                Saddle.m_maxStamina = Mathf.Max(1f, stats.MountStamina);
                Saddle.m_staminaRegen = stats.MountStaminaRegen;
                Saddle.m_staminaRegenHungry = stats.MountStaminaRegen * 0.5f;
                Saddle.m_runStaminaDrain = Cfg.RunStaminaDrain.Value;
                Saddle.m_hoverText = "$" + Lang.Token(kind == TackKind.None ? TackKind.Saddle : kind);
            }
            // Tack with no bag slots leaves the bags at their previous size.
            if (Bags != null && stats.BagSlots > 0)
            {
                Bags.m_width = stats.BagWidth;
                Bags.m_height = stats.BagHeight;
                Inventory inv = Bags.GetInventory();
                if (inv != null)
                {
                    inv.m_width = stats.BagWidth;
                    inv.m_height = stats.BagHeight;
                }
            }

            // Other clients read whether the bear is rideable through the saddle flag.
            if (NView.IsOwner() &&
                NView.GetZDO().GetBool(ZDOVars.s_haveSaddleHash) != stats.Rideable)
            {
                // The owner stores the flag and sends SetSaddle to everyone. This happens only
                // when the stored value disagrees with the stats.
                NView.GetZDO().Set(ZDOVars.s_haveSaddleHash, stats.Rideable);
                NView.InvokeRPC(ZNetView.Everybody, "SetSaddle", stats.Rideable);
            }
            // Tack that cannot be ridden has no active saddle object and so no seat.
            if (_saddleGo != null && _saddleGo.activeSelf != stats.Rideable)
            {
                _saddleGo.SetActive(stats.Rideable);
            }

            BuildLook(kind, quality);
        }

        Mesh _furFull;

        void BuildLook(TackKind kind, int quality)
        {
            // Everything from the previous look is torn down first: the model, the hover boxes,
            // and the bags and barding parts.
            if (_look != null) Destroy(_look);
            _look = null;
            Boxes.Clear();
            if (_bagsPart != null) Destroy(_bagsPart.gameObject);
            if (_bardingPart != null) Destroy(_bardingPart.gameObject);
            _bagsPart = _bardingPart = null;

            // The fur is trimmed even for None, which restores the full coat. A headless server
            // does neither this nor the model build.
            if (!GUIManagerHeadless()) TrimFur(kind);
            // A bear with no tack gets no model and no hover boxes.
            if (kind == TackKind.None) return;

            if (!GUIManagerHeadless())
            {
                try
                {
                    // If the model fails to build, the failure is logged and the hover boxes below
                    // are still built.
                    _look = TackModel.BuildOnBear(Rig, kind, quality);
                }
                catch (Exception ex)
                {
                    BearRidingPlugin.Log.LogWarning($"Tack model failed: {ex}");
                }
            }

            // Hover boxes over each worn part, placed on top of the bear's resting body.
            RestBody rest = Rig.Rest;
            // Rest-body heights at the seat (-0.45) and rump (-1.42), with fixed fallbacks when
            // there is no rest body.
            float hump = rest != null ? rest.TopAt(-0.45f) : 2.3f;
            float rump = rest != null ? rest.TopAt(-1.42f) : 2.15f;

            if (TackRules.IsRideable(kind))
            {
                // The seat box belongs to the saddle object, so hovering it targets the saddle.
                Boxes.Add(new HoverBox(_saddleGo,
                    Rig.Frame("Spine_02", "BearRiding_Seat"),
                    new Bounds(new Vector3(0f, hump + 0.05f, -0.45f),
                               new Vector3(1.3f, 0.45f, 0.95f))));
            }

            if (TackRules.HasBags(kind))
            {
                _bagsPart = TackPart.Create(this, TackPart.Role.Bags);
                Transform part = Rig.Frame("Hip", "BearRiding_Rump");
                // One box on each flank, at x = -0.85 and x = +0.85, hanging 0.55 below the top of
                // the rump.
                foreach (int side in new[] { -1, 1 })
                {
                    Boxes.Add(new HoverBox(_bagsPart.gameObject, part,
                        new Bounds(new Vector3(side * 0.85f, rump - 0.55f, -1.42f),
                                   new Vector3(0.4f, 0.8f, 0.8f))));
                }
            }

            if (TackRules.BardingOf(kind) != Barding.None)
            {
                _bardingPart = TackPart.Create(this, TackPart.Role.Barding);
                // The chest height is taken 0.75 ahead of the frame origin, with a fallback of
                // 2.6. The box sits 0.45 below that.
                float chest = rest != null ? rest.TopAt(0.75f) : 2.6f;
                Boxes.Add(new HoverBox(_bardingPart.gameObject, Rig.Frame("Chest", "BearRiding_Chest"),
                    new Bounds(new Vector3(0f, chest - 0.45f, 0.85f),
                               new Vector3(1.5f, 1f, 0.8f))));
            }
            else if (!TackRules.IsRideable(kind) && kind == TackKind.Saddlebags)
            {
                // A Saddlebags piece that is neither rideable nor has barding also gets a box
                // lying across the top of the rump.
                Boxes.Add(new HoverBox(_bagsPart.gameObject, Rig.Frame("Hip", "BearRiding_Rump"),
                    new Bounds(new Vector3(0f, rump + 0.05f, -1.42f),
                               new Vector3(1.1f, 0.35f, 0.9f))));
            }
        }

        SkinnedMeshRenderer _fur;

        /// <summary>
        /// Fit the bear's own coat to whatever it is carrying: the parts of the fur covered by
        /// the tack are cut away, and a bareback bear gets its full coat back.
        /// </summary>
        void TrimFur(TackKind kind)
        {
            // With no fur renderer or no original mesh, nothing is trimmed.
            if (_fur == null || _furFull == null) return;
            Mesh trimmed = kind == TackKind.None ? _furFull : FurCut.For(_furFull, transform, kind);
            // Null only if the cut failed outright; the bear then keeps its full coat.
            if (_fur.sharedMesh != (trimmed ?? _furFull)) _fur.sharedMesh = trimmed ?? _furFull;
        }

        /// <summary>
        /// True when Jotunn reports a headless process. Visual work is skipped there.
        /// </summary>
        static bool GUIManagerHeadless()
        {
            return GUIManager.IsHeadless();
        }

        // --- interactions --------------------------------------------------------------------

        public bool TryEquip(Humanoid user, ItemDrop.ItemData item)
        {
            // Returns false only when the item is not tack. Every refusal after that returns true,
            // so the item counts as handled.
            TackKind kind = Items.KindOf(item);
            if (kind == TackKind.None) return false;
            // With an invalid view, the item is reported as handled but nothing happens.
            if (!NView.IsValid()) return true;

            if (!Character.IsTamed())
            {
                user.Message(MessageHud.MessageType.Center, Lang.T("br_msg_wild"));
                return true;
            }

            TackKind worn = Kind;
            if (worn != TackKind.None)
            {
                user.Message(MessageHud.MessageType.Center,
                             Lang.T("br_msg_already", Tameable.GetHoverName(), Lang.Name(worn, Quality)));
                return true;
            }

            // An unowned ZDO is claimed first so that the equip RPC has an owner to go to.
            if (!NView.GetZDO().HasOwner()) NView.ClaimOwnership();

            // The package layout is kind, quality, crafter name, crafter id. RPC_Equip and
            // RPC_Return read it in exactly this order.
            var pkg = new ZPackage();
            pkg.Write((int)kind);
            pkg.Write(item.m_quality);
            pkg.Write(item.m_crafterName ?? "");
            pkg.Write(item.m_crafterID);
            // The piece is removed before the request is sent. If the owner refuses it, RPC_Return
            // gives it back. The success message below is shown right away, before the owner has
            // applied anything.
            user.GetInventory().RemoveItem(item, 1);
            NView.InvokeRPC(Keys.RpcEquip, pkg);
            user.Message(MessageHud.MessageType.Center,
                         Lang.T("br_msg_on", Tameable.GetHoverName(), Lang.Name(kind, item.m_quality)));
            return true;
        }

        void RPC_Equip(long sender, ZPackage pkg)
        {
            // Any client that is not the owner bounces the package back unread, so the sender's
            // RPC_Return reads it from the start.
            if (!NView.IsOwner())
            {
                NView.InvokeRPC(sender, Keys.RpcReturn, pkg);
                return;
            }

            int kind = pkg.ReadInt();
            int quality = pkg.ReadInt();
            string crafter = pkg.ReadString();
            long crafterId = pkg.ReadLong();

            // Already wearing something, or nothing valid was sent: hand the piece back.
            if (Kind != TackKind.None || !Enum.IsDefined(typeof(TackKind), kind) || kind == 0)
            {
                // The reads above advanced the package, so it is rewound before being returned.
                pkg.SetPos(0);
                NView.InvokeRPC(sender, Keys.RpcReturn, pkg);
                return;
            }

            // Max health is read before the tack keys change, so current health can be rescaled
            // from the old maximum to the new one.
            float maxWas = Character.GetMaxHealth();
            ZDO zdo = NView.GetZDO();
            zdo.Set(Keys.Kind, kind);
            zdo.Set(Keys.Quality, TackRules.ClampQuality(quality));
            zdo.Set(Keys.CrafterName, crafter);
            zdo.Set(Keys.CrafterId, crafterId);
            Character.SetHealth(TackRules.ScaleHealth(Character.GetHealth(), maxWas, Character.GetMaxHealth()));
            // Shown at once instead of waiting for the next Update to notice the change.
            Show(Kind, Quality);
        }

        void RPC_Return(long sender, ZPackage pkg)
        {
            Player p = Player.m_localPlayer;
            if (p == null) return;

            // Reads the fields in the order TryEquip wrote them.
            TackKind kind = (TackKind)pkg.ReadInt();
            int quality = pkg.ReadInt();
            string crafter = pkg.ReadString();
            long crafterId = pkg.ReadLong();

            GameObject prefab = Items.Prefab(kind);
            if (prefab == null) return;

            // A null result means the piece did not fit in the inventory, so it is dropped just
            // above the player.
            if (p.GetInventory().AddItem(prefab.name, 1, quality, 0, crafterId, crafter, false, false) == null)
            {
                DropPiece(kind, quality, crafter, crafterId, p.transform.position + Vector3.up, Vector3.zero);
            }
            p.Message(MessageHud.MessageType.Center,
                      Lang.T("br_msg_already", Tameable.GetHoverName(), Lang.Name(Kind, Quality)));
        }

        public void RequestUnequip(Humanoid user)
        {
            // These checks give the user an immediate reason. The owner repeats them in
            // RPC_Unequip, because this client's view may be out of date.
            if (Kind == TackKind.None) return;

            if (Bags != null && TackRules.HasBags(Kind) && Bags.GetInventory().NrOfItems() > 0)
            {
                user.Message(MessageHud.MessageType.Center, Lang.T("br_msg_bags_full"));
                return;
            }
            if (IsRidden)
            {
                user.Message(MessageHud.MessageType.Center, Lang.T("br_msg_ridden"));
                return;
            }
            if (BagsOpen)
            {
                user.Message(MessageHud.MessageType.Center, Lang.T("br_msg_bags_open"));
                return;
            }

            NView.InvokeRPC(Keys.RpcUnequip, user.transform.position);
        }

        void RPC_Unequip(long sender, Vector3 userPoint)
        {
            // Only the owner acts, and it repeats every check before clearing the tack.
            if (!NView.IsOwner()) return;

            TackKind kind = Kind;
            if (kind == TackKind.None) return;

            if (BagsOpen)
            {
                NView.InvokeRPC(sender, Keys.RpcMessage, "br_msg_bags_open");
                return;
            }

            // The bags are reloaded first so that items stored by other clients are counted.
            ReloadBags();
            if (TackRules.HasBags(kind) && Bags != null && Bags.GetInventory().NrOfItems() > 0)
            {
                NView.InvokeRPC(sender, Keys.RpcMessage, "br_msg_bags_full");
                return;
            }
            if (HasRider())
            {
                NView.InvokeRPC(sender, Keys.RpcMessage, "br_msg_ridden");
                return;
            }

            // Quality and crafter are read before Clear resets them to defaults.
            int quality = Quality;
            ZDO zdo = NView.GetZDO();
            string crafter = zdo.GetString(Keys.CrafterName, "");
            long crafterId = zdo.GetLong(Keys.CrafterId, 0L);
            Clear();
            // The piece drops at the tameable's saddle drop offset and is pushed toward where the
            // user stood.
            DropPiece(kind, quality, crafter, crafterId,
                      transform.TransformPoint(Tameable.m_dropSaddleOffset), userPoint - transform.position);
            NView.InvokeRPC(sender, Keys.RpcMessage, "br_msg_off|" + Lang.Token(kind));
        }

        void RPC_Message(long sender, string text)
        {
            Player p = Player.m_localPlayer;
            if (p == null) return;

            // "key|token": the token is localised and passed to the message as its argument.
            string[] parts = text.Split('|');
            p.Message(MessageHud.MessageType.Center,
                      parts.Length > 1 ? Lang.T(parts[0], Lang.L("$" + parts[1])) : Lang.T(parts[0]));
        }

        void Clear()
        {
            // Puts all four tack keys back to their bare values, rescales health from the old
            // maximum as RPC_Equip does, and shows None immediately.
            float maxWas = Character.GetMaxHealth();
            ZDO zdo = NView.GetZDO();
            zdo.Set(Keys.Kind, 0);
            zdo.Set(Keys.Quality, 1);
            zdo.Set(Keys.CrafterName, "");
            zdo.Set(Keys.CrafterId, 0L);
            Character.SetHealth(TackRules.ScaleHealth(Character.GetHealth(), maxWas, Character.GetMaxHealth()));
            Show(TackKind.None, 1);
        }

        /// <summary>
        /// Spawns a tack item carrying its clamped quality and crafter, saved onto the item before
        /// it is thrown. Returns null when the kind has no prefab.
        /// </summary>
        internal static ItemDrop DropPiece(TackKind kind, int quality, string crafter,
                                           long crafterId, Vector3 at, Vector3 toward)
        {
            GameObject prefab = Items.Prefab(kind);
            if (prefab == null) return null;

            GameObject go = UnityEngine.Object.Instantiate(prefab, at, Quaternion.identity);
            ItemDrop item = go.GetComponent<ItemDrop>();
            item.m_itemData.m_quality = TackRules.ClampQuality(quality);
            item.m_itemData.m_crafterName = crafter ?? "";
            item.m_itemData.m_crafterID = crafterId;
            item.Save();

            var body = go.GetComponent<Rigidbody>();
            if (body != null)
            {
                Vector3 force = Vector3.up;
                // Only the horizontal part of toward counts. For example, (3, 2, 4) becomes (0.6,
                // 0, 0.8), so the impulse is (2.4, 4, 3.2). A direction shorter than 0.1 gives a
                // straight-up impulse of 4.
                toward.y = 0f;
                if (toward.magnitude > 0.1f) force += toward.normalized;
                body.AddForce(force * 4f, ForceMode.Impulse);
            }

            return item;
        }

        void OnDeath()
        {
            try
            {
                // Only the owner drops anything, so each death drops its loot once.
                if (!NView.IsValid() || !NView.IsOwner()) return;

                TackKind kind = Kind;
                ZDO zdo = NView.GetZDO();
                if (kind != TackKind.None)
                {
                    // The tack drops where unequipping would place it, but with no push.
                    DropPiece(kind, Quality, zdo.GetString(Keys.CrafterName),
                              zdo.GetLong(Keys.CrafterId),
                              transform.TransformPoint(Tameable.m_dropSaddleOffset), Vector3.zero);
                }

                // The bags are reloaded before their contents are dropped, so the latest stored
                // items are included.
                ReloadBags();
                if (Bags != null && Bags.GetInventory().NrOfItems() > 0)
                {
                    foreach (ItemDrop.ItemData item in Bags.GetInventory().GetAllItems())
                    {
                        // Each item lands up to 0.3 around a point 0.6 above the bear, with a
                        // random yaw.
                        ItemDrop.DropItem(item, 0, transform.position + Vector3.up * 0.6f +
                            UnityEngine.Random.insideUnitSphere * 0.3f,
                            Quaternion.Euler(0f, UnityEngine.Random.Range(0, 360), 0f));
                    }
                    // Emptying the bags after dropping keeps the same items from being dropped
                    // again.
                    Bags.GetInventory().RemoveAll();
                }

                // Only the kind is reset. Quality and crafter keep their stored values.
                zdo.Set(Keys.Kind, 0);
            }
            catch (Exception ex)
            {
                // Logs only the exception message, not the stack trace.
                BearRidingPlugin.Log.LogWarning($"Dropping tack on death failed: {ex.Message}");
            }
        }

        /// <summary>
        /// Attack with the bear's own weapons in the direction looked at: a slam, or claws and
        /// bite in turn.
        /// </summary>
        public bool Strike(bool slam, Vector3 lookDir)
        {
            // Needs a Humanoid and ownership. A strike is refused while dead, attacking or
            // staggering.
            if (Humanoid == null || !NView.IsOwner() || Character.IsDead()) return false;
            if (Character.InAttack() || Character.IsStaggering()) return false;

            float stamina = slam ? Cfg.SlamStamina.Value : Cfg.ClawStamina.Value;
            if (Saddle.GetStamina() < stamina)
            {
                Tired();
                return false;
            }

            // A slam uses the "slam" weapon. Otherwise _strikeAlt picks claws (0) or bite (1).
            ItemDrop.ItemData weapon = Weapon(slam ? "slam" : _strikeAlt == 0 ? "claws" : "bite");
            if (weapon == null) return false;

            // Only the horizontal look direction is used. A direction too short to normalise
            // leaves the facing unchanged.
            lookDir.y = 0f;
            if (lookDir.sqrMagnitude > 0.01f)
            {
                lookDir.Normalize();
                Character.SetLookDir(lookDir, 0f);
                transform.rotation = Quaternion.LookRotation(lookDir);
            }

            // The weapon is equipped only if another one is current.
            if (Humanoid.GetCurrentWeapon() != weapon) Humanoid.EquipItem(weapon, false);
            // A failed attack spends no stamina and does not advance the claws/bite alternation.
            if (!Humanoid.StartAttack(null, false)) return false;

            Saddle.UseStamina(stamina);
            if (!slam) _strikeAlt = 1 - _strikeAlt;
            return true;
        }

        /// <summary>The bear's own default weapon whose prefab name ends in "_" + kind.</summary>
        internal ItemDrop.ItemData Weapon(string kind)
        {
            // Goes through the default item prefabs in order. For each one whose name ends in "_"
            // plus kind, ignoring case, it returns the first inventory item dropped from that
            // prefab. Returns null when either list is missing or nothing matches.
            Inventory inv = Humanoid.GetInventory();
            if (inv == null || Humanoid.m_defaultItems == null) return null;

            foreach (GameObject prefab in Humanoid.m_defaultItems)
            {
                if (prefab == null || !prefab.name.EndsWith("_" + kind, StringComparison.OrdinalIgnoreCase)) continue;
                foreach (ItemDrop.ItemData item in inv.GetAllItems())
                {
                    if (item.m_dropPrefab == prefab) return item;
                }
            }
            return null;
        }
    }
}
