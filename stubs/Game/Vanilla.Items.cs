// Stand-in for the game's own prefabs, part "items and world": placeholder items, crafting stations and their
// extensions, the wood chest, trees, a log, a copper rock and effects. Each is a plain box model; prefabs are kept out
// of the scene with Engine.MakePrefab and listed in Vanilla.Prefabs.
using System.Collections.Generic;
using System.Text;
using UnityEngine;

public static partial class Vanilla
{
    public static readonly Dictionary<string, GameObject> Prefabs = new Dictionary<string, GameObject>();
    static bool s_built;

    public static void Build()
    {
        if (s_built) return;
        s_built = true;
        BuildItems();
        BuildCreatures();
    }

    public static void BuildItems()
    {
        var it = ItemDrop.ItemData.ItemType.Material;
        foreach (string m in new[] { "BjornHide", "DeerHide", "LeatherScraps", "WolfPelt", "TrollHide", "LoxPelt", "ScaleHide", "AskHide",
                                     "Carapace", "LinenThread", "JuteBlue", "MorgenSinew", "CharredBone", "Eitr" })
            VanillaKit.Item(m, it, 1f, 50, new Vector3(0.4f, 0.1f, 0.4f), new Color(0.55f, 0.4f, 0.25f));
        foreach (string m in new[] { "Bronze", "Iron", "Silver", "BlackMetal", "FlametalNew", "BronzeNails", "Chain" })
            VanillaKit.Item(m, it, 1f, m == "BronzeNails" ? 100 : 50, new Vector3(0.3f, 0.1f, 0.15f), new Color(0.6f, 0.6f, 0.65f));
        VanillaKit.Item("Wood", it, 2f, 50, new Vector3(0.15f, 0.15f, 0.8f), new Color(0.5f, 0.35f, 0.2f));
        VanillaKit.Item("YggdrasilWood", it, 2f, 50, new Vector3(0.15f, 0.15f, 0.8f), new Color(0.4f, 0.5f, 0.6f));
        VanillaKit.Item("Stone", it, 2f, 50, new Vector3(0.3f, 0.25f, 0.3f), new Color(0.5f, 0.5f, 0.5f));
        VanillaKit.Item("BjornMeat", it, 1f, 20, new Vector3(0.3f, 0.15f, 0.25f), new Color(0.7f, 0.2f, 0.2f));

        var food = ItemDrop.ItemData.ItemType.Consumable;
        foreach (string f in new[] { "Blueberries", "Raspberry", "Honey" })
            VanillaKit.Item(f, food, 0.1f, 50, new Vector3(0.15f, 0.15f, 0.15f), new Color(0.6f, 0.2f, 0.5f));
        foreach (string f in new[] { "FishRaw", "RawMeat", "DeerMeat" })
            VanillaKit.Item(f, food, 0.5f, 20, new Vector3(0.3f, 0.15f, 0.25f), new Color(0.7f, 0.3f, 0.3f));

        VanillaKit.Item("TrophyBjorn", ItemDrop.ItemData.ItemType.Trophy, 2f, 20, new Vector3(0.4f, 0.4f, 0.4f), new Color(0.3f, 0.2f, 0.1f));
        VanillaKit.Item("SaddleLox", ItemDrop.ItemData.ItemType.Misc, 12f, 1, new Vector3(1f, 0.4f, 0.8f), new Color(0.45f, 0.3f, 0.15f));

        // Crafting stations, their extensions and the chest.
        CraftingStation workbench = VanillaKit.Station("piece_workbench", "$piece_workbench", new Vector3(2f, 1f, 1f));
        CraftingStation forge = VanillaKit.Station("forge", "$piece_forge", new Vector3(1.5f, 1.2f, 1.5f));
        VanillaKit.Station("piece_artisanstation", "$piece_artisanstation", new Vector3(2f, 1.2f, 1.2f));
        CraftingStation blackforge = VanillaKit.Station("blackforge", "$piece_blackforge", new Vector3(1.8f, 1.5f, 1.8f));
        VanillaKit.Extension("piece_workbench_ext1", workbench);
        for (int i = 1; i <= 3; i++) VanillaKit.Extension("forge_ext" + i, forge);
        for (int i = 1; i <= 2; i++) VanillaKit.Extension("blackforge_ext" + i, blackforge);

        GameObject chest = VanillaKit.Block("piece_chest_wood", "piece", new Vector3(1.3f, 0.8f, 0.8f), new Color(0.5f, 0.35f, 0.2f));
        Container box = chest.AddComponent<Container>();
        box.m_name = "$piece_chestwood";
        box.m_width = 5;
        box.m_height = 2;
        box.m_bkg = VanillaKit.Icon("chest_bkg");
        box.m_openEffects = VanillaKit.Effects(VanillaKit.Effect("sfx_chest_open", 1f));
        box.m_closeEffects = VanillaKit.Effects(VanillaKit.Effect("sfx_chest_close", 1f));

        // Trees, a log and a rock. A plain bear (tool tier 0) can fell the beech, not the oak (tier 2).
        EffectList woodHit = VanillaKit.Effects(VanillaKit.Effect("vfx_wood_hit", 1f));
        EffectList treeFall = VanillaKit.Effects(VanillaKit.Effect("vfx_tree_fall", 2f));
        TreeLog beechLog = VanillaKit.Log("beech_log", 60f, 0, woodHit);
        TreeLog oakLog = VanillaKit.Log("oak_log", 120f, 2, woodHit);
        VanillaKit.Tree("Beech1", 60f, 0, beechLog.gameObject, woodHit, treeFall);
        VanillaKit.Tree("Oak1", 200f, 2, oakLog.gameObject, woodHit, treeFall);

        GameObject rock = VanillaKit.Prefab("rock4_copper", "static_solid");
        rock.AddComponent<ZNetView>();
        MineRock5 mine = rock.AddComponent<MineRock5>();
        mine.m_health = 50f;
        mine.m_minToolTier = 2;
        mine.m_hitEffect = VanillaKit.Effects(VanillaKit.Effect("vfx_RockHit", 1f));
        mine.m_destroyedEffect = VanillaKit.Effects(VanillaKit.Effect("vfx_RockDestroyed", 2f));
        for (int i = 0; i < 4; i++)
        {
            var at = new Vector3(i % 2 == 0 ? -0.5f : 0.5f, 0.6f, i < 2 ? -0.5f : 0.5f);
            GameObject area = VanillaKit.Child(rock, "area_" + i, at);
            area.AddComponent<BoxCollider>().size = new Vector3(1f, 1.2f, 1f);
            VanillaKit.Model(area, Vector3.zero, new Vector3(1f, 1.2f, 1f), new Color(0.45f, 0.4f, 0.35f));
        }
    }
}

// Builds the placeholder prefabs.
public static class VanillaKit
{
    static Mesh s_cube;
    static Material s_material;

    // A new prefab on a layer, out of the scene (no messages; clones of it are scene objects), listed in Vanilla.Prefabs.
    public static GameObject Prefab(string name, string layer)
    {
        var go = new GameObject(name);
        Engine.MakePrefab(go);
        go.layer = Mathf.Max(0, LayerMask.NameToLayer(layer));
        Vanilla.Prefabs[name] = go;
        return go;
    }

    public static GameObject Child(GameObject parent, string name, Vector3 localPosition)
    {
        var go = new GameObject(name);
        go.transform.SetParent(parent.transform, false);
        go.transform.localPosition = localPosition;
        go.layer = parent.layer;
        return go;
    }

    // A box of this size and colour, as a child named "model".
    public static MeshRenderer Model(GameObject parent, Vector3 center, Vector3 size, Color color)
    {
        GameObject model = Child(parent, "model", center);
        model.transform.localScale = size;
        model.AddComponent<MeshFilter>().sharedMesh = Cube();
        MeshRenderer r = model.AddComponent<MeshRenderer>();
        r.sharedMaterial = new Material(SharedMaterial()) { name = parent.name + "_mat", color = color };
        return r;
    }

    // A unit cube around the origin.
    public static Mesh Cube()
    {
        if (s_cube != null) return s_cube;
        s_cube = new Mesh { name = "cube" };
        var v = new List<Vector3>();
        var tris = new List<int>();
        Vector3[] axes = { Vector3.right, Vector3.up, Vector3.forward };
        for (int a = 0; a < 3; a++)
            foreach (float sign in new[] { 1f, -1f })
            {
                Vector3 n = axes[a] * sign, u = axes[(a + 1) % 3], w = axes[(a + 2) % 3] * sign;
                int b = v.Count;
                v.Add((n - u - w) * 0.5f); v.Add((n + u - w) * 0.5f); v.Add((n + u + w) * 0.5f); v.Add((n - u + w) * 0.5f);
                tris.AddRange(new[] { b, b + 1, b + 2, b, b + 2, b + 3 });
            }
        s_cube.SetVertices(v);
        s_cube.SetTriangles(tris, 0);
        s_cube.RecalculateNormals();
        s_cube.RecalculateBounds();
        return s_cube;
    }

    public static Material SharedMaterial() => s_material ?? (s_material = new Material(Shader.Find("Standard")) { name = "placeholder" });

    // A blank 64 × 64 sprite.
    public static Sprite Icon(string name)
    {
        // Every icon here is a blank 64 × 64 texture with nothing drawn on it, unlike the game's
        // own item and chest pictures.
        var tex = new Texture2D(64, 64, TextureFormat.RGBA32, false) { name = name };
        Sprite s = Sprite.Create(tex, new Rect(0, 0, 64, 64), new Vector2(0.5f, 0.5f));
        s.name = name;
        return s;
    }

    // "BjornHide" → "Bjorn hide", the English word for the item.
    public static string Words(string name)
    {
        var sb = new StringBuilder();
        for (int i = 0; i < name.Length; i++)
        {
            if (i > 0 && char.IsUpper(name[i]) && !char.IsUpper(name[i - 1])) sb.Append(' ').Append(char.ToLowerInvariant(name[i]));
            else sb.Append(name[i]);
        }
        return sb.ToString();
    }

    // An item that can lie in the world: network view, body, collider, model and ItemDrop named "$item_<name>".
    public static ItemDrop Item(string name, ItemDrop.ItemData.ItemType type, float weight, int maxStack, Vector3 size, Color color)
    {
        GameObject go = Block(name, "item", size, color);
        go.AddComponent<Rigidbody>().mass = weight;
        ItemDrop drop = go.AddComponent<ItemDrop>();
        ItemDrop.ItemData.SharedData s = drop.m_itemData.m_shared;
        s.m_name = "$item_" + name.ToLowerInvariant();
        s.m_description = s.m_name + "_description";
        s.m_itemType = type;
        s.m_weight = weight;
        s.m_maxStackSize = maxStack;
        s.m_icons = new[] { Icon(name + "_icon") };
        Localization.instance.AddWord(Localization.DefaultLanguage, s.m_name.Substring(1), Words(name));
        return drop;
    }

    // A networked prefab standing on the ground: a box collider of this size and a model of it.
    public static GameObject Block(string name, string layer, Vector3 size, Color color)
    {
        GameObject go = Prefab(name, layer);
        go.AddComponent<ZNetView>();
        BoxCollider col = go.AddComponent<BoxCollider>();
        col.center = new Vector3(0f, size.y / 2f, 0f);
        col.size = size;
        Model(go, col.center, size, color);
        return go;
    }

    // This world has no roofs or fires, so stations here need neither.
    public static CraftingStation Station(string name, string token, Vector3 size)
    {
        GameObject go = Block(name, "piece", size, new Color(0.4f, 0.3f, 0.25f));
        CraftingStation st = go.AddComponent<CraftingStation>();
        st.m_name = token;
        st.m_craftRequireRoof = false;
        st.m_craftRequireFire = false;
        return st;
    }

    public static StationExtension Extension(string name, CraftingStation station)
    {
        GameObject go = Block(name, "piece", new Vector3(0.8f, 1f, 0.8f), new Color(0.35f, 0.35f, 0.4f));
        StationExtension ext = go.AddComponent<StationExtension>();
        ext.m_craftingStation = station;
        ext.m_maxStationDistance = 5f;
        return ext;
    }

    // A wooden thing that breaks: a block with its health, the tool tier it needs and its hit effect.
    public static T Wood<T>(string name, Vector3 size, float health, int minToolTier, EffectList hit) where T : DestructibleBase
    {
        T wood = Block(name, "static_solid", size, new Color(0.4f, 0.3f, 0.2f)).AddComponent<T>();
        wood.m_health = health;
        wood.m_minToolTier = minToolTier;
        wood.m_hitEffect = hit;
        return wood;
    }

    // A trunk with a crown, which falls into its log.
    public static TreeBase Tree(string name, float health, int minToolTier, GameObject log, EffectList hit, EffectList fall)
    {
        TreeBase tree = Wood<TreeBase>(name, new Vector3(0.7f, 8f, 0.7f), health, minToolTier, hit);
        Model(tree.gameObject, new Vector3(0f, 9f, 0f), new Vector3(4f, 4f, 4f), new Color(0.2f, 0.5f, 0.2f));
        tree.m_logPrefab = log;
        tree.m_destroyedEffect = fall;
        return tree;
    }

    // A felled trunk lying along x.
    public static TreeLog Log(string name, float health, int minToolTier, EffectList hit) =>
        Wood<TreeLog>(name, new Vector3(7f, 0.7f, 0.7f), health, minToolTier, hit);

    // An effect that removes itself after some seconds.
    public static GameObject Effect(string name, float seconds)
    {
        GameObject go = Prefab(name, "Default");
        go.AddComponent<TimedDestruction>().m_timeout = seconds;
        return go;
    }

    public static EffectList Effects(params GameObject[] prefabs)
    {
        var list = new EffectList { m_effectPrefabs = new EffectList.EffectData[prefabs.Length] };
        for (int i = 0; i < prefabs.Length; i++) list.m_effectPrefabs[i] = new EffectList.EffectData { m_prefab = prefabs[i] };
        return list;
    }
}
