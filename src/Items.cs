using System;
using System.Collections.Generic;
using System.Text;
using BearRiding.Core;
using BearRiding.Visual;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace BearRiding;

/// <summary>
///   The six pieces of tack. Each one is cloned from the vanilla lox saddle and gets its own
///   name, model, weight, one icon per quality and a tooltip with its stats.
/// </summary>
public static class Items
{
    /// <summary>
    /// Every piece is a clone of this vanilla prefab, so it must exist among the vanilla prefabs
    /// when AddItems runs.
    /// </summary>
    private const string BasePrefab = "SaddleLox";

    /// <summary>
    /// AddItems registers the pieces in this order. TackKind.None is left out, so it never gets a
    /// prefab, icons or token.
    /// </summary>
    public static readonly TackKind[] Kinds =
    {
        TackKind.Saddle, TackKind.LightBarding, TackKind.HeavyBarding,
        TackKind.Saddlebags, TackKind.LightWarHarness, TackKind.HeavyWarHarness
    };

    private static readonly Dictionary<TackKind, GameObject> Prefabs = new();
    /// <summary>
    /// Keyed by the "$"-prefixed token that is also written to m_shared.m_name. KindOf depends on
    /// the two strings being identical.
    /// </summary>
    private static readonly Dictionary<string, TackKind> ByToken = new();
    /// <summary>
    /// Slot i holds the icon for quality i + 1. A slot stays null when running headless or when
    /// rendering failed.
    /// </summary>
    private static readonly Dictionary<TackKind, Sprite[]> Icons = new();

    /// <summary>
    /// The default arm covers HeavyWarHarness and any kind not listed above.
    /// </summary>
    private static float Weight(TackKind k) => k switch
    {
        TackKind.Saddle => 12,
        TackKind.LightBarding => 15,
        TackKind.HeavyBarding => 35,
        TackKind.Saddlebags => 8,
        TackKind.LightWarHarness => 30,
        _ => 50
    };

    /// <summary>
    /// The enum name is appended as is, e.g. TackKind.Saddle gives "BearRiding_Saddle".
    /// </summary>
    public static string PrefabName(TackKind k) => "BearRiding_" + k;

    public static void Init()
    {
        // Cloning needs the vanilla SaddleLox, which only exists once this event fires.
        PrefabManager.OnVanillaPrefabsAvailable += AddItems;
    }

    private static void AddItems()
    {
        try
        {
            // One failing kind aborts the loop, so the kinds after it in Kinds are not registered.
            foreach (TackKind kind in Kinds) AddItem(kind);
        }
        catch (Exception e)
        {
            BearRidingPlugin.Log.LogError($"Could not register the tack items: {e}");
        }
        finally
        {
            // Unsubscribing in finally makes registration run at most once, even after an
            // exception.
            PrefabManager.OnVanillaPrefabsAvailable -= AddItems;
        }
    }

    private static void AddItem(TackKind kind)
    {
        // The "$" makes the game's localization resolve the name. The same string is also the
        // ByToken key.
        string token = "$" + Lang.Token(kind);

        // With no graphics, all five slots stay null, and the GetIcon patch then keeps the cloned
        // item's own icon.
        Sprite[] icons = new Sprite[TackRules.MaxQuality];
        bool headless = GUIManager.IsHeadless();

        GameObject visual;
        if (headless)
        {
            // Without graphics there is nothing to render; an empty object stands in for the model.
            visual = new GameObject("BearRiding_Item_" + kind);
        }
        else
        {
            visual = TackModel.BuildItem(kind, 1);

            // One icon per quality, each rendered from the model built for that quality.
            for (int i = 1; i <= TackRules.MaxQuality; i++)
            {
                // The quality-1 model becomes the item's model, so it is kept. The other four are
                // only rendered and then destroyed.
                GameObject v = i == 1 ? visual : TackModel.BuildItem(kind, i);
                icons[i - 1] = RenderIcon(v, kind);
                if (i > 1) UnityEngine.Object.DestroyImmediate(v);
            }
        }

        Icons[kind] = icons;

        // Clone a real item so the drop keeps its physics, then swap the mesh for the tack.
        var item = new CustomItem(PrefabName(kind), BasePrefab);
        // When cloning fails, the kind gets no entry in Prefabs or ByToken, so Prefab returns null
        // and KindOf returns None for it.
        if (item.ItemPrefab == null)
        {
            UnityEngine.Object.Destroy(visual);
            BearRidingPlugin.Log.LogError($"Cloning {BasePrefab} for {kind} failed.");
            return;
        }
        Reskin(item.ItemPrefab, visual);

        var shared = item.ItemDrop.m_itemData.m_shared;
        shared.m_name = token;
        shared.m_description = token + "_desc";
        shared.m_itemType = ItemDrop.ItemData.ItemType.Misc;
        // A stack size of 1 keeps each piece's quality separate.
        shared.m_maxStackSize = 1;
        shared.m_maxQuality = TackRules.MaxQuality;
        shared.m_weight = Weight(kind);
        shared.m_useDurability = false;
        shared.m_canBeReparied = false;
        shared.m_teleportable = true;
        shared.m_value = 0;
        shared.m_scaleByQuality = 0f;
        shared.m_questItem = false;
        // Only the quality-1 icon goes into the shared data. Other qualities come from the GetIcon
        // patch. If rendering failed, the cloned icons stay.
        if (icons[0] != null) shared.m_icons = new[] { icons[0] };

        ItemManager.Instance.AddItem(item);
        Prefabs[kind] = item.ItemPrefab;
        ByToken[token] = kind;
    }

    /// <summary>
    /// Returns null before AddItems has run and for any kind whose cloning failed.
    /// </summary>
    public static GameObject Prefab(TackKind k) => Prefabs.TryGetValue(k, out GameObject prefab) ? prefab : null;

    public static TackKind KindOf(ItemDrop.ItemData item)
    {
        if (item?.m_shared == null) return TackKind.None;
        // Matching is by m_shared.m_name alone, so any item that carries the token counts as this
        // kind.
        return ByToken.TryGetValue(item.m_shared.m_name, out TackKind kind) ? kind : TackKind.None;
    }

    public static Sprite Icon(TackKind k, int quality)
    {
        // The clamped quality indexes a five-slot array, so it must fall in 1..5. The entry itself
        // may still be null.
        return Icons.TryGetValue(k, out Sprite[] all) ? all[TackRules.ClampQuality(quality) - 1] : null;
    }

    /// <summary>
    ///   Strips the cloned saddle of its children, colliders and mesh, mounts the tack model
    ///   under it and fits a box collider around the model.
    /// </summary>
    private static void Reskin(GameObject prefab, GameObject visual)
    {
        Transform t = prefab.transform;
        // Children are removed from the last index down, because DestroyImmediate removes each one
        // at once and shifts the indices after it.
        for (int i = t.childCount - 1; i >= 0; i--)
            UnityEngine.Object.DestroyImmediate(t.GetChild(i).gameObject);
        foreach (Collider c in prefab.GetComponents<Collider>())
            UnityEngine.Object.DestroyImmediate(c);

        // The vanilla mesh is removed so that only the tack model shows on the dropped item.
        MeshRenderer vanillaRenderer = prefab.GetComponent<MeshRenderer>();
        if (vanillaRenderer != null) UnityEngine.Object.DestroyImmediate(vanillaRenderer);
        MeshFilter vanillaFilter = prefab.GetComponent<MeshFilter>();
        if (vanillaFilter != null) UnityEngine.Object.DestroyImmediate(vanillaFilter);

        visual.name = "model";
        // With worldPositionStays false, the model keeps its local layout under the prefab.
        visual.transform.SetParent(t, false);
        visual.transform.localPosition = Vector3.zero;
        visual.transform.localRotation = Quaternion.identity;

        Bounds bb = LocalBounds(t, visual);

        var collider = prefab.AddComponent<BoxCollider>();
        collider.center = bb.center;
        // The floor keeps a flat or tiny model pickable. A saddlebag mesh 0.02 high still gets a
        // collider 0.1 high.
        collider.size = Vector3.Max(bb.size, new Vector3(0.15f, 0.1f, 0.15f));

        // The model takes the cloned item's layer on every child, so it behaves like the rest of
        // the drop.
        SetLayer(visual, prefab.layer);
    }

    /// <summary>Local-space box of the meshes under <paramref name="visual"/>, seen from
    /// <paramref name="root"/>, built from the eight corners of each mesh's bounds.</summary>
    private static Bounds LocalBounds(Transform root, GameObject visual)
    {
        bool any = false;
        Bounds b = new(Vector3.zero, Vector3.zero);
        foreach (MeshFilter f in visual.GetComponentsInChildren<MeshFilter>(true))
        {
            if (f.sharedMesh == null) continue;
            Bounds mb = f.sharedMesh.bounds;
            // Maps mesh-local points into root-local space, whatever transforms lie in between.
            Matrix4x4 m = root.worldToLocalMatrix * f.transform.localToWorldMatrix;
            for (int i = 0; i < 8; i++)
            {
                // Bits 0, 1 and 2 of i pick the sign on x, y and z. For example, i = 5 gives (+1,
                // -1, +1).
                var offset = new Vector3(
                    (i & 1) == 0 ? -1 : 1,
                    (i & 2) == 0 ? -1 : 1,
                    (i & 4) == 0 ? -1 : 1);
                Vector3 p = m.MultiplyPoint3x4(mb.center + Vector3.Scale(mb.extents, offset));
                // The first corner seeds the box, so the origin is only inside it when a corner
                // puts it there.
                if (any) b.Encapsulate(p); else { b = new Bounds(p, Vector3.zero); any = true; }
            }
        }
        return any ? b : new Bounds(Vector3.zero, new Vector3(0.4f, 0.3f, 0.4f));
    }

    private static void SetLayer(GameObject go, int layer)
    {
        go.layer = layer;
        foreach (Transform child in go.transform) SetLayer(child.gameObject, layer);
    }

    /// <summary>Renders the piece as an item icon, in its own colours and slightly tipped.</summary>
    internal static Sprite RenderIcon(GameObject visual, TackKind kind, int size = 128)
    {
        GameObject scene = null;
        try
        {
            // Posing a copy leaves the passed model untouched. The copy is always destroyed in
            // finally.
            scene = UnityEngine.Object.Instantiate(visual);
            scene.transform.position = Vector3.zero;
            scene.transform.rotation = Quaternion.identity;

            return RenderManager.Instance.Render(new RenderManager.RenderRequest(scene)
            {
                Rotation = Quaternion.Euler(22f, 140f, 0f),
                Width = size,
                Height = size,
                ParticleSimulationTime = -1f,
                UseCache = false
            });
        }
        catch (Exception e)
        {
            BearRidingPlugin.Log.LogWarning($"Icon for {kind} failed: {e.Message}");
            // A null icon leaves its quality slot empty.
            return null;
        }
        finally
        {
            if (scene != null) UnityEngine.Object.DestroyImmediate(scene);
        }
    }

    /// <summary>
    ///   The tooltip lines for the piece at the given quality: its stats, what a combined piece
    ///   is bound from, and where the next quality is made.
    /// </summary>
    internal static string Describe(TackKind k, int q, bool crafting)
    {
        // Stats are read from the current config each time, so the tooltip follows config changes.
        TackStats s = TackRules.For(k, q, Cfg.Current);
        var sb = new StringBuilder();
        if (s.Rideable)
        {
            sb.Append('\n').Append(Lang.T("br_tt_ride"));
            sb.Append('\n').Append(Lang.T("br_tt_stamina", Mathf.RoundToInt(s.MountStamina)));
        }
        if (s.Armor > 0) sb.Append('\n').Append(Lang.T("br_tt_armor", Mathf.RoundToInt(s.Armor)));
        // HealthBonus is a fraction, so 0.25 shows as "+25 %".
        if (s.HealthBonus > 0) sb.Append('\n').Append(Lang.T("br_tt_health", Mathf.RoundToInt(s.HealthBonus * 100)));
        // The check is non-zero, so a slowdown is also shown: -0.1 gives "-10 %".
        if (s.SpeedModifier != 0) sb.Append('\n').Append(Lang.T("br_tt_speed", Mathf.RoundToInt(s.SpeedModifier * 100)));
        if (s.FireResistant) sb.Append('\n').Append(Lang.T("br_tt_fire"));
        if (s.BagSlots > 0) sb.Append('\n').Append(Lang.T("br_tt_bags", s.BagSlots));

        if (TackRules.IsCombo(k))
            sb.Append("\n\n").Append(Lang.T("br_tt_bind", Lang.L("$" + Lang.Token(TackRules.BardingPart(k)))));

        sb.Append("\n\n").Append(Lang.T("br_tt_use"));
        // Quality 5 is the top, so no next station is named. A missing station name also drops the
        // line.
        if (q < TackRules.MaxQuality)
        {
            string next = Recipes.StationName(q + 1);
            if (!string.IsNullOrEmpty(next)) sb.Append('\n').Append(Lang.T("br_tt_next", Lang.L(next)));
        }
        return sb.ToString();
    }

    // ----- the icon, depending on quality -----

    /// <summary>
    ///   One icon per quality, rendered from the model of that quality, so the piece shows its
    ///   level in the inventory instead of only its stats.
    /// </summary>
    [HarmonyPatch(typeof(ItemDrop.ItemData), "GetIcon")]
    private static class IconPerQuality
    {
        private static void Postfix(ItemDrop.ItemData __instance, ref Sprite __result)
        {
            var k = Items.KindOf(__instance);
            if (k == TackKind.None) return;
            Sprite icon = Items.Icon(k, __instance.m_quality);
            // The icon is replaced only when one was rendered for this quality.
            if (icon != null) __result = icon;
        }
    }

    /// <summary>
    /// The parameter types select which GetTooltip overload is patched.
    /// </summary>
    [HarmonyPatch(typeof(ItemDrop.ItemData), "GetTooltip",
        new[] { typeof(ItemDrop.ItemData), typeof(int), typeof(bool), typeof(float), typeof(int), typeof(bool) })]
    private static class TackTooltip
    {
        private static void Postfix(ItemDrop.ItemData item, int qualityLevel, bool crafting, ref string __result)
        {
            try
            {
                var k = Items.KindOf(item);
                if (k == TackKind.None) return;
                // A combined harness is never shown below quality 4.
                int q = TackRules.IsCombo(k) ? Math.Max(qualityLevel, 4) : qualityLevel;
                // The tack lines are appended after the game's own tooltip text.
                __result += "\n" + Items.Describe(k, q, crafting);
            }
            catch (Exception e)
            {
                // A failure here only logs, and the game's tooltip is left intact.
                BearRidingPlugin.Log.LogWarning($"Tooltip: {e.Message}");
            }
        }
    }
}
