// Stand-in for the game's own prefabs, part "creatures": the bear (Bjorn, sleeping and spirit-caller variants) with a
// skinned body and fur on a named bone rig, the Lox with its saddle, taming and breeding, the Lox calf, a Greydwarf,
// a Boar, the creatures' weapons and the Player. Prefabs are kept out of the scene and listed in Vanilla.Prefabs.
using System.Collections.Generic;
using UnityEngine;

public static partial class Vanilla
{
    static readonly string[,] s_creatureWords =
    {
        { "enemy_boar", "Boar" }, { "enemy_loxcalf", "Lox calf" }, { "hud_tame", "Tame" }, { "hud_tamehungry", "Hungry" },
        { "hud_tamehappy", "Happy" }, { "hud_wild", "Wild" }, { "hud_tameing", "Taming" }, { "hud_command", "Command" },
        { "hud_tamefollow", "follows you" }, { "hud_tamestay", "stays here" }, { "hud_tamelove", "is happy" },
        { "hud_saddle", "Saddle" }, { "piece_toofar", "Too far away" }, { "msg_cantuseon", "can't use that" },
    };

    public static void BuildCreatures()
    {
        // The game reads these words from its translation tables; this stub adds them to the
        // default language by hand.
        for (int i = 0; i < s_creatureWords.GetLength(0); i++)
            Localization.instance.AddWord(Localization.DefaultLanguage, s_creatureWords[i, 0], s_creatureWords[i, 1]);

        GameObject claws = Weapon("bjorn_claws", "attack_claws", new HitData.DamageTypes { m_slash = 60f }, 2f, 100f, 1f, 0.3f, 0.8f);
        GameObject bite = Weapon("bjorn_bite", "attack_bite", new HitData.DamageTypes { m_pierce = 55f }, 2f, 80f, 1.2f, 0.3f, 0.8f);
        GameObject slam = Weapon("bjorn_slam", "attack_slam", new HitData.DamageTypes { m_blunt = 80f }, 2f, 180f, 0.5f, 0.5f, 1.2f);
        var bearWeapons = new[] { claws, bite, slam };

        Bear("Bjorn", bearWeapons, true);
        Bear("Bjorn_sleeping", bearWeapons, true).GetComponent<MonsterAI>().m_sleeping = true;
        Bear("Bjorn_spiritcaller", bearWeapons, false);

        BuildLox();

        Humanoid greydwarf = Creature<Humanoid>("Greydwarf", "$enemy_greydwarf", Character.Faction.ForestMonsters, 40f, 1.5f, 3.5f, 6f, 0.5f, 1.7f, 50f, new Color(0.4f, 0.45f, 0.3f));
        greydwarf.m_defaultItems = new[] { Weapon("Greydwarf_attack", "attack", new HitData.DamageTypes { m_blunt = 10f }, 1.6f, 90f, 1f, 0.3f, 0.8f) };
        greydwarf.gameObject.AddComponent<MonsterAI>().m_viewRange = 30f;
        Drops(greydwarf.gameObject, ("Wood", 1, 2, 0.5f));

        Character boar = Creature<Character>("Boar", "$enemy_boar", Character.Faction.AnimalsVeg, 10f, 1.5f, 3f, 6f, 0.5f, 0.9f, 60f, new Color(0.35f, 0.25f, 0.2f));
        boar.gameObject.AddComponent<MonsterAI>();
        Drops(boar.gameObject, ("RawMeat", 1, 1, 1f));

        BuildPlayer();
    }

    // ---- the bear ----

    static GameObject Bear(string name, GameObject[] weapons, bool drops)
    {
        GameObject go = Body(name, 400f, 1f, 2.6f);
        GameObject eye = VanillaKit.Child(go, "EyePos", new Vector3(0f, 2.1f, 1.9f));
        BearBody.Build(go);

        Humanoid h = Stats<Humanoid>(go, "$enemy_bjorn", Character.Faction.ForestMonsters, 800f, 2f, 5f, 8f, eye.transform);
        h.m_group = "bear";
        h.m_turnSpeed = 120f;
        h.m_runTurnSpeed = 90f;
        h.m_jumpForce = 6f;
        h.m_groundTilt = Character.GroundTiltType.Pitch;
        h.m_defaultItems = weapons;
        h.m_deathEffects = VanillaKit.Effects(Effect("Bjorn_ragdoll", 3f), Effect("vfx_bjorn_death", 2f));

        MonsterAI ai = go.AddComponent<MonsterAI>();
        ai.m_pathAgentType = "TrollSize";
        ai.m_viewRange = 30f;
        ai.m_idleSound = VanillaKit.Effects(Effect("sfx_bjorn_idle", 2f));
        ai.m_alertedEffects = VanillaKit.Effects(Effect("sfx_bjorn_alerted", 2f));
        ai.m_consumeRange = 1.5f;
        ai.m_consumeSearchRange = 10f;
        ai.m_consumeSearchInterval = 2f;
        ai.m_wakeupRange = 6f;

        go.AddComponent<CharacterDrop>();
        if (drops) Drops(go, ("TrophyBjorn", 1, 1, 0.1f), ("BjornHide", 2, 3, 1f), ("BjornMeat", 2, 3, 1f));
        return go;
    }

    // The bear's body: a skinned loft about 2.6 m to the top of its shoulders, 4.5 m from rump to nose and 1.6 m
    // wide, on four legs, bound to a bone rig; its fur ("Plane") is a mantle of cards just off the back, on the same bones.
    static class BearBody
    {
        // Bone, parent, place in the bear's own space (rest pose, no rotation).
        static readonly List<(string name, string parent, Vector3 at)> s_bones = new List<(string, string, Vector3)>
        {
            ("Hip", null, new Vector3(0f, 1.55f, -1.2f)),
            ("Spine_01", "Hip", new Vector3(0f, 1.65f, -0.6f)),
            ("Spine_02", "Spine_01", new Vector3(0f, 1.72f, -0.05f)),
            ("Chest", "Spine_02", new Vector3(0f, 1.78f, 0.6f)),
            ("Neck", "Chest", new Vector3(0f, 1.95f, 1.25f)),
            ("Head", "Neck", new Vector3(0f, 2f, 1.8f)),
            ("Jaw", "Head", new Vector3(0f, 1.72f, 2.1f)),
            ("Nose", "Head", new Vector3(0f, 1.95f, 2.4f)),
            ("Ear.L", "Head", new Vector3(-0.28f, 2.35f, 1.75f)),
            ("Ear.R", "Head", new Vector3(0.28f, 2.35f, 1.75f)),
            ("Tail", "Hip", new Vector3(0f, 1.8f, -2.05f)),
        };
        static readonly string[] s_trunk = { "Hip", "Spine_01", "Spine_02", "Chest", "Neck", "Head", "Jaw", "Nose", "Tail" };

        // Trunk stations along z: centre height, half width, half height.
        static readonly Vector4[] s_stations =
        {
            new Vector4(-2.05f, 1.55f, 0.35f, 0.35f), new Vector4(-1.8f, 1.55f, 0.6f, 0.55f), new Vector4(-1.42f, 1.6f, 0.75f, 0.58f),
            new Vector4(-0.45f, 1.62f, 0.8f, 0.72f), new Vector4(0.2f, 1.7f, 0.82f, 0.8f), new Vector4(0.75f, 1.75f, 0.8f, 0.82f),
            new Vector4(1.2f, 1.85f, 0.55f, 0.6f), new Vector4(1.55f, 1.95f, 0.45f, 0.45f), new Vector4(1.9f, 2f, 0.42f, 0.42f),
            new Vector4(2.25f, 1.9f, 0.25f, 0.25f), new Vector4(2.45f, 1.9f, 0.12f, 0.12f),
        };

        static List<(string name, string parent, Vector3 at)> Bones()
        {
            var bones = new List<(string, string, Vector3)>(s_bones);
            foreach (var (end, parent, z) in new[] { ("Front", "Chest", 0.8f), ("Back", "Hip", -1.35f) })
                foreach (var (side, x) in new[] { ("L", -0.5f), ("R", 0.5f) })
                {
                    bones.Add((end + "_UpperLeg." + side, parent, new Vector3(x, 1.35f, z)));
                    bones.Add((end + "_LowerLeg." + side, end + "_UpperLeg." + side, new Vector3(x, 0.8f, z + 0.05f)));
                    bones.Add((end + "_Foot." + side, end + "_LowerLeg." + side, new Vector3(x, 0.2f, z + 0.05f)));
                    bones.Add((end + "_Toe." + side, end + "_Foot." + side, new Vector3(x, 0.05f, z + 0.25f)));
                }
            return bones;
        }

        public static void Build(GameObject bear)
        {
            GameObject visual = VanillaKit.Child(bear, "Visual", Vector3.zero);
            GameObject armature = VanillaKit.Child(visual, "Armature", Vector3.zero);
            var bones = Bones();
            var map = new Dictionary<string, Transform>();
            foreach (var (name, parent, at) in bones)
            {
                GameObject b = VanillaKit.Child(parent == null ? armature : map[parent].gameObject, name, Vector3.zero);
                b.transform.position = at;
                map[name] = b.transform;
            }
            Transform[] boneArray = new Transform[bones.Count];
            for (int i = 0; i < bones.Count; i++) boneArray[i] = map[bones[i].name];

            Shader shader = Shader.Find("Custom/Creature");
            shader.DeclareProperties("_MainTex", "_Color", "_Hue", "_Saturation", "_Value");
            SkinnedMeshRenderer body = Skin(visual, "body", BuildMesh("bjorn_body", bones, 0f, true), boneArray, map["Hip"],
                new Material(shader) { name = "bjorn_body", color = new Color(0.35f, 0.24f, 0.16f) });
            SkinnedMeshRenderer fur = Skin(visual, "Plane", BuildMesh("bjorn_fur", bones, 0.06f, false), boneArray, map["Hip"],
                new Material(shader) { name = "bjorn_fur", color = new Color(0.4f, 0.28f, 0.18f) });

            Animator animator = visual.AddComponent<Animator>();
            foreach (string state in new[] { "Idle", "Walk", "Run", "Sleeping", "attack_claws", "attack_bite", "attack_slam" }) animator.AddState(state);
            animator.AddParameter("sleeping", AnimatorControllerParameterType.Bool);
            animator.AddParameter("forward_speed", AnimatorControllerParameterType.Float);
            animator.Play("Idle", 0, 0f);
            visual.AddComponent<LODGroup>().SetLODs(new[] { new LOD(0.1f, new Renderer[] { body, fur }) });
        }

        static SkinnedMeshRenderer Skin(GameObject visual, string name, Mesh mesh, Transform[] bones, Transform root, Material mat)
        {
            GameObject go = VanillaKit.Child(visual, name, Vector3.zero);
            SkinnedMeshRenderer r = go.AddComponent<SkinnedMeshRenderer>();
            Matrix4x4[] bind = new Matrix4x4[bones.Length];
            for (int i = 0; i < bones.Length; i++) bind[i] = bones[i].worldToLocalMatrix * go.transform.localToWorldMatrix;
            mesh.bindposes = bind;
            r.sharedMesh = mesh;
            r.bones = bones;
            r.rootBone = root;
            // Skinned bounds are kept in the root bone's space.
            Bounds b = mesh.bounds;
            r.localBounds = new Bounds((root.worldToLocalMatrix * go.transform.localToWorldMatrix).MultiplyPoint3x4(b.center), b.size);
            r.sharedMaterial = mat;
            return r;
        }

        // The trunk as a loft of elliptic rings (grown by 'inflate'), and with legs the four leg tubes. Each vertex
        // follows its nearest bone: trunk vertices a trunk bone, leg vertices a bone of their own leg.
        static Mesh BuildMesh(string name, List<(string name, string parent, Vector3 at)> bones, float inflate, bool legs)
        {
            var verts = new List<Vector3>();
            var normals = new List<Vector3>();
            var uvs = new List<Vector2>();
            var tris = new List<int>();
            var weights = new List<BoneWeight>();
            const int ring = 16;

            int Nearest(Vector3 v, System.Func<string, bool> allowed)
            {
                int best = 0;
                float bestD = float.MaxValue;
                for (int i = 0; i < bones.Count; i++)
                {
                    if (!allowed(bones[i].name)) continue;
                    float d = (bones[i].at - v).sqrMagnitude;
                    if (d < bestD) { bestD = d; best = i; }
                }
                return best;
            }
            void Add(Vector3 v, Vector3 n, Vector2 uv, System.Func<string, bool> allowed)
            {
                verts.Add(v);
                normals.Add(n.normalized);
                uvs.Add(uv);
                weights.Add(new BoneWeight { boneIndex0 = Nearest(v, allowed), weight0 = 1f });
            }
            bool Trunk(string b) => System.Array.IndexOf(s_trunk, b) >= 0;

            // The trunk: rings across, ends capped.
            for (int s = 0; s < s_stations.Length; s++)
            {
                Vector4 st = s_stations[s];
                float hw = st.z + inflate, hh = st.w + inflate;
                for (int j = 0; j < ring; j++)
                {
                    float a = j * Mathf.PI * 2f / ring;
                    Add(new Vector3(hw * Mathf.Cos(a), st.y + hh * Mathf.Sin(a), st.x), new Vector3(Mathf.Cos(a) / hw, Mathf.Sin(a) / hh, 0f),
                        new Vector2((float)j / ring, (float)s / (s_stations.Length - 1)), Trunk);
                }
            }
            for (int s = 0; s + 1 < s_stations.Length; s++) Quads(tris, s * ring, (s + 1) * ring, ring);
            Vector4 back = s_stations[0], front = s_stations[s_stations.Length - 1];
            int rear = verts.Count;
            Add(new Vector3(0f, back.y, back.x - 0.1f - inflate), Vector3.back, new Vector2(0.5f, 0f), Trunk);
            int tip = verts.Count;
            Add(new Vector3(0f, front.y, front.x + 0.05f + inflate), Vector3.forward, new Vector2(0.5f, 1f), Trunk);
            int last = (s_stations.Length - 1) * ring;
            for (int j = 0; j < ring; j++)
            {
                int k = (j + 1) % ring;
                tris.AddRange(new[] { rear, k, j });
                tris.AddRange(new[] { tip, last + j, last + k });
            }
            // The fur is not one closed coat but cards, as the game's is (the plugin trims it card by card): the upper half
            // of the trunk cut a quarter round and one station long, each card pulled 5 % towards its middle so none touch.
            if (!legs)
            {
                Vector3[] rv = verts.ToArray(), rn = normals.ToArray();
                Vector2[] ru = uvs.ToArray();
                verts.Clear(); normals.Clear(); uvs.Clear(); weights.Clear(); tris.Clear();
                const int quarter = ring / 4;
                for (int s = 0; s + 1 < s_stations.Length; s++)
                    for (int j0 = 0; j0 < ring / 2; j0 += quarter)
                    {
                        int first = verts.Count;
                        Vector3 mid = Vector3.zero;
                        for (int b = s; b <= s + 1; b++) for (int j = j0; j <= j0 + quarter; j++) mid += rv[b * ring + j];
                        mid /= 2 * (quarter + 1);
                        for (int b = s; b <= s + 1; b++)
                            for (int j = j0; j <= j0 + quarter; j++) Add(mid + (rv[b * ring + j] - mid) * 0.95f, rn[b * ring + j], ru[b * ring + j], Trunk);
                        for (int j = 0; j < quarter; j++)
                            tris.AddRange(new[] { first + j, first + j + 1, first + quarter + 1 + j, first + j + 1, first + quarter + 2 + j, first + quarter + 1 + j });
                    }
            }

            // The legs: upright tubes from inside the trunk to the ground, capped underneath.
            if (legs)
                foreach (var (end, z) in new[] { ("Front", 0.8f), ("Back", -1.35f) })
                    foreach (var (side, x) in new[] { ("L", -0.5f), ("R", 0.5f) })
                    {
                        string prefix = end + "_";
                        string suffix = "." + side;
                        bool Leg(string b) => b.StartsWith(prefix) && b.EndsWith(suffix);
                        const int sides = 8;
                        float[] heights = { 1.45f, 1f, 0.6f, 0.2f, 0f };
                        int first = verts.Count;
                        for (int h = 0; h < heights.Length; h++)
                            for (int j = 0; j < sides; j++)
                            {
                                float a = j * Mathf.PI * 2f / sides;
                                Vector3 n = new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a));
                                Add(new Vector3(x, heights[h], z + 0.05f) + n * 0.22f, n, new Vector2((float)j / sides, heights[h]), Leg);
                            }
                        for (int h = 0; h + 1 < heights.Length; h++) Quads(tris, first + h * sides, first + (h + 1) * sides, sides);
                        int foot = verts.Count;
                        Add(new Vector3(x, 0f, z + 0.05f), Vector3.down, new Vector2(0.5f, 0f), Leg);
                        int bottom = first + (heights.Length - 1) * sides;
                        for (int j = 0; j < sides; j++) tris.AddRange(new[] { foot, bottom + j, bottom + (j + 1) % sides });
                    }

            var mesh = new Mesh { name = name };
            mesh.SetVertices(verts);
            mesh.SetNormals(normals);
            mesh.SetUVs(0, uvs);
            mesh.SetTriangles(tris, 0);
            mesh.boneWeights = weights.ToArray();
            mesh.RecalculateBounds();
            mesh.RecalculateTangents();
            return mesh;
        }

        // Two rings of n vertices joined by quads, faces outward.
        static void Quads(List<int> tris, int a0, int b0, int n)
        {
            for (int j = 0; j < n; j++)
            {
                int k = (j + 1) % n;
                tris.AddRange(new[] { a0 + j, a0 + k, b0 + j, a0 + k, b0 + k, b0 + j });
            }
        }
    }

    // ---- the Lox, its saddle and its calf ----

    static void BuildLox()
    {
        Humanoid lox = Creature<Humanoid>("Lox", "$enemy_lox", Character.Faction.PlainsMonsters, 1000f, 1.5f, 4f, 7f, 1.1f, 2.6f, 1000f, new Color(0.45f, 0.35f, 0.3f));
        GameObject go = lox.gameObject;
        lox.m_defaultItems = new[] { Weapon("lox_bite", "attack_bite", new HitData.DamageTypes { m_blunt = 50f }, 2f, 90f, 1.2f, 0.3f, 0.8f) };
        MonsterAI ai = go.AddComponent<MonsterAI>();
        ai.m_idleSound = VanillaKit.Effects(Effect("sfx_lox_idle", 2f));
        ai.m_consumeItems = Items("Blueberries", "Raspberry");
        ai.m_consumeSearchRange = 10f;
        Drops(go, ("LoxPelt", 2, 3, 1f));

        Tameable tame = go.AddComponent<Tameable>();
        tame.m_saddleItem = Vanilla.Prefabs.TryGetValue("SaddleLox", out GameObject item) ? item.GetComponent<ItemDrop>() : null;
        tame.m_tamedEffect = VanillaKit.Effects(Effect("vfx_creature_tamed", 2f), Effect("sfx_creature_tamed", 2f));
        tame.m_sootheEffect = VanillaKit.Effects(Effect("vfx_creature_soothed", 2f), Effect("sfx_lox_soothed", 2f));
        tame.m_petEffect = VanillaKit.Effects(Effect("sfx_lox_pet", 1f));
        tame.m_commandable = true;
        tame.m_fedDuration = 600f;
        tame.m_tamingTime = 1800f;
        tame.m_dropSaddleOffset = new Vector3(0f, 1f, 0f);

        // The saddle: off until the Lox wears one; the rider sits on its attach point.
        GameObject saddle = VanillaKit.Child(go, "Saddle", new Vector3(0f, 2.6f, -0.2f));
        BoxCollider box = saddle.AddComponent<BoxCollider>();
        box.size = new Vector3(1.2f, 0.4f, 1.2f);
        VanillaKit.Model(saddle, Vector3.zero, box.size, new Color(0.45f, 0.3f, 0.15f));
        GameObject attach = VanillaKit.Child(saddle, "attach_lox", new Vector3(0f, 0.25f, 0f));
        Sadle sadle = saddle.AddComponent<Sadle>();
        sadle.m_attachPoint = attach.transform;
        sadle.m_attachAnimation = "attach_lox";
        sadle.m_detachOffset = new Vector3(-1.5f, -1.5f, 0f);
        sadle.m_hoverText = "$hud_saddle";
        sadle.m_maxStamina = 200f;
        sadle.m_runStaminaDrain = 10f;
        sadle.m_swimStaminaDrain = 20f;
        sadle.m_staminaRegen = 10f;
        sadle.m_staminaRegenHungry = 5f;
        sadle.m_drownEffects = VanillaKit.Effects(Effect("vfx_lox_drown", 2f), Effect("sfx_lox_drown", 2f));
        sadle.m_mountIcon = VanillaKit.Icon("mount_lox");
        saddle.SetActive(false);
        tame.m_saddle = sadle;

        Character calf = Creature<Character>("Lox_Calf", "$enemy_loxcalf", Character.Faction.PlainsMonsters, 200f, 1f, 3f, 5f, 0.6f, 1.4f, 200f, new Color(0.5f, 0.4f, 0.35f));
        calf.gameObject.AddComponent<AnimalAI>();
        Growup grow = calf.gameObject.AddComponent<Growup>();
        grow.m_grownPrefab = go;
        grow.m_growTime = 3000f;
        grow.m_inheritTame = true;

        Procreation pro = go.AddComponent<Procreation>();
        pro.m_offspring = calf.gameObject;
        pro.m_updateInterval = 30f;
        pro.m_totalCheckRange = 20f;
        pro.m_maxCreatures = 6;
        pro.m_partnerCheckRange = 5f;
        pro.m_pregnancyChance = 0.5f;
        pro.m_pregnancyDuration = 60f;
        pro.m_requiredLovePoints = 3;
        pro.m_spawnOffset = 3f;
        pro.m_minOffspringLevel = 1;
        pro.m_loveEffects = VanillaKit.Effects(Effect("vfx_lox_love", 2f), Effect("sfx_lox_love", 2f));
        pro.m_birthEffects = VanillaKit.Effects(Effect("vfx_lox_birth", 2f), Effect("sfx_lox_birth", 2f));
    }

    // ---- the player ----

    static void BuildPlayer()
    {
        GameObject go = Body("Player", 70f, 0.4f, 1.85f);
        GameObject visual = VanillaKit.Child(go, "Visual", Vector3.zero);
        VanillaKit.Child(visual, "Head", new Vector3(0f, 1.7f, 0f));
        VanillaKit.Model(visual, new Vector3(0f, 0.925f, 0f), new Vector3(0.6f, 1.85f, 0.4f), new Color(0.8f, 0.65f, 0.5f));
        Animator animator = visual.AddComponent<Animator>();
        foreach (string state in new[] { "Idle", "Walk", "Run", "attach_lox", "attack" }) animator.AddState(state);
        GameObject eye = VanillaKit.Child(go, "EyePos", new Vector3(0f, 1.65f, 0f));

        Player player = Stats<Player>(go, "Human", Character.Faction.Players, 100f, 1.6f, 4f, 7f, eye.transform);
        player.m_skillLevelupEffects = VanillaKit.Effects(Effect("vfx_skillup", 2f));
        player.m_unarmedWeapon = Weapon("PlayerUnarmed", "punch", new HitData.DamageTypes { m_blunt = 8f }, 1.5f, 60f, 1f, 0.25f, 0.6f).GetComponent<ItemDrop>();
        go.AddComponent<PlayerController>();
    }

    // ---- parts ----

    // A character's prefab: network view, body, upright capsule collider standing on the ground, animation sync.
    static GameObject Body(string name, float mass, float radius, float height)
    {
        GameObject go = VanillaKit.Prefab(name, "character");
        go.AddComponent<ZNetView>();
        go.AddComponent<Rigidbody>().mass = mass;
        CapsuleCollider cap = go.AddComponent<CapsuleCollider>();
        cap.radius = radius;
        cap.height = height;
        cap.center = new Vector3(0f, height / 2f, 0f);
        go.AddComponent<ZSyncAnimation>();
        return go;
    }

    // The character itself, with its name, side, health, speeds and eye.
    static T Stats<T>(GameObject go, string token, Character.Faction faction, float health, float walk, float speed, float run, Transform eye)
        where T : Character
    {
        T c = go.AddComponent<T>();
        c.m_name = token;
        c.m_faction = faction;
        c.m_health = health;
        c.m_walkSpeed = walk;
        c.m_speed = speed;
        c.m_runSpeed = run;
        c.m_eye = eye;
        return c;
    }

    // A creature with its body, eye, a box model with an animator, its character stats and its drops.
    static T Creature<T>(string name, string token, Character.Faction faction, float health, float walk, float speed, float run,
        float radius, float height, float mass, Color color) where T : Character
    {
        GameObject go = Body(name, mass, radius, height);
        GameObject eye = VanillaKit.Child(go, "EyePos", new Vector3(0f, height * 0.85f, radius * 0.8f));
        GameObject visual = VanillaKit.Child(go, "Visual", Vector3.zero);
        VanillaKit.Model(visual, new Vector3(0f, height / 2f, 0f), new Vector3(radius * 2f, height, radius * 3f), color);
        Animator animator = visual.AddComponent<Animator>();
        foreach (string state in new[] { "Idle", "Walk", "Run", "attack", "attack_bite" }) animator.AddState(state);

        T c = Stats<T>(go, token, faction, health, walk, speed, run, eye.transform);
        go.AddComponent<CharacterDrop>();
        return c;
    }

    // A creature's weapon: an item whose attack reaches 'range' ahead over 'angle' degrees and lands after 'trigger'.
    static GameObject Weapon(string name, string animation, HitData.DamageTypes damages, float range, float angle, float height, float trigger, float duration)
    {
        ItemDrop item = VanillaKit.Item(name, ItemDrop.ItemData.ItemType.OneHandedWeapon, 1f, 1, new Vector3(0.2f, 0.2f, 0.2f), new Color(0.3f, 0.3f, 0.3f));
        ItemDrop.ItemData.SharedData s = item.m_itemData.m_shared;
        s.m_damages = damages;
        s.m_attackForce = 40f;
        s.m_aiAttackRange = range;
        s.m_aiAttackInterval = 2f;
        s.m_aiAttackMaxAngle = angle / 2f;
        s.m_attack = new Attack
        {
            m_attackType = Attack.AttackType.Horizontal, m_attackAnimation = animation, m_attackRange = range, m_attackHeight = height,
            m_attackAngle = angle, m_attackRayWidth = 0.6f, m_attackStamina = 0f, m_triggerTime = trigger, m_duration = duration,
        };
        return item.gameObject;
    }

    static void Drops(GameObject go, params (string prefab, int min, int max, float chance)[] drops)
    {
        CharacterDrop drop = go.GetComponent<CharacterDrop>();
        foreach (var (prefab, min, max, chance) in drops)
            if (Prefabs.TryGetValue(prefab, out GameObject p))
                drop.m_drops.Add(new CharacterDrop.Drop { m_prefab = p, m_amountMin = min, m_amountMax = max, m_chance = chance });
    }

    static List<ItemDrop> Items(params string[] names)
    {
        var list = new List<ItemDrop>();
        foreach (string n in names)
            if (Prefabs.TryGetValue(n, out GameObject p) && p.GetComponent<ItemDrop>() != null) list.Add(p.GetComponent<ItemDrop>());
        return list;
    }

    // An effect prefab, made once by name.
    static GameObject Effect(string name, float seconds) =>
        Prefabs.TryGetValue(name, out GameObject fx) ? fx : VanillaKit.Effect(name, seconds);
}
