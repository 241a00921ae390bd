// Stand-in for the game's destructible world objects: trees and logs (chopped), rocks (mined), plain destructibles,
// and pickables. Health is kept on the object's ZDO; at 0 the object is destroyed.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public enum DestructibleType { None = 0, Default = 1, Tree = 2, Character = 4, Everything = 7 }

// How much of a hit a thing takes: its own damage modifiers, only the damage kinds it can take, and nothing from a
// tool of too low a tier.
public static class DestructibleDamage
{
    public static float Of(HitData hit, HitData.DamageModifiers modifiers, int minToolTier, bool chop, bool pickaxe, bool other)
    {
        if (hit.m_toolTier < minToolTier)
        {
            if (hit.GetAttacker() is Player p) p.Message(MessageHud.MessageType.TopLeft, "$msg_toohard");
            return 0f;
        }
        HitData h = hit.Clone();
        h.ApplyResistance(modifiers, out HitData.DamageModifier _);
        HitData.DamageTypes d = h.m_damage;
        float sum = (chop ? d.m_chop : 0f) + (pickaxe ? d.m_pickaxe : 0f);
        if (other) sum += d.m_damage + d.m_blunt + d.m_slash + d.m_pierce + d.m_fire + d.m_frost + d.m_lightning + d.m_poison + d.m_spirit;
        return Mathf.Max(0f, sum);
    }

    // Takes the damage off the health on the ZDO; true when it is gone.
    public static bool Apply(ZNetView view, float maxHealth, float damage, out float health)
    {
        ZDO zdo = view.GetZDO();
        health = zdo.GetFloat(ZDOVars.s_health, maxHealth) - damage;
        zdo.Set(ZDOVars.s_health, health);
        return health <= 0f;
    }
}

// A standing tree: chop damage fells it, leaving its log.
public class TreeBase : MonoBehaviour, IDestructible
{
    public float m_health = 100f;
    public int m_minToolTier;
    public HitData.DamageModifiers m_damageModifiers;
    public GameObject m_logPrefab;
    public EffectList m_hitEffect = new EffectList();
    public EffectList m_destroyedEffect = new EffectList();
    public ZNetView m_nview;

    void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview != null && m_nview.IsValid()) m_nview.Register<HitData>("Damage", RPC_Damage);
    }

    public DestructibleType GetDestructibleType() => DestructibleType.Tree;
    public void Damage(HitData hit) { if (m_nview != null && m_nview.IsValid()) m_nview.InvokeRPC("Damage", hit); }

    public void RPC_Damage(long sender, HitData hit)
    {
        if (!m_nview.IsOwner()) return;
        float damage = DestructibleDamage.Of(hit, m_damageModifiers, m_minToolTier, true, false, false);
        if (damage <= 0f) return;
        m_hitEffect.Create(hit.m_point, Quaternion.identity);
        if (!DestructibleDamage.Apply(m_nview, m_health, damage, out _)) return;
        m_destroyedEffect.Create(transform.position, transform.rotation);
        if (m_logPrefab != null) UnityEngine.Object.Instantiate(m_logPrefab, transform.position, transform.rotation);
        m_nview.Destroy();
    }
}

// A felled trunk: chopped until it falls apart into smaller logs (if it has any).
public class TreeLog : MonoBehaviour, IDestructible
{
    public float m_health = 60f;
    public int m_minToolTier;
    public HitData.DamageModifiers m_damages;
    public GameObject m_subLogPrefab;
    public EffectList m_hitEffect = new EffectList();
    public EffectList m_destroyedEffect = new EffectList();
    public ZNetView m_nview;

    void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview != null && m_nview.IsValid()) m_nview.Register<HitData>("Damage", RPC_Damage);
    }

    public DestructibleType GetDestructibleType() => DestructibleType.Tree;
    public void Damage(HitData hit) { if (m_nview != null && m_nview.IsValid()) m_nview.InvokeRPC("Damage", hit); }

    public void RPC_Damage(long sender, HitData hit)
    {
        if (!m_nview.IsOwner()) return;
        float damage = DestructibleDamage.Of(hit, m_damages, m_minToolTier, true, false, false);
        if (damage <= 0f) return;
        m_hitEffect.Create(hit.m_point, Quaternion.identity);
        if (!DestructibleDamage.Apply(m_nview, m_health, damage, out _)) return;
        m_destroyedEffect.Create(transform.position, transform.rotation);
        if (m_subLogPrefab != null) UnityEngine.Object.Instantiate(m_subLogPrefab, transform.position, transform.rotation);
        m_nview.Destroy();
    }
}

// Anything else that breaks (stumps, stones, pots): every kind of damage counts, through its modifiers.
public class Destructible : MonoBehaviour, IDestructible
{
    public DestructibleType m_destructibleType = DestructibleType.Default;
    public float m_health = 1f;
    public int m_minToolTier;
    public HitData.DamageModifiers m_damages;
    public EffectList m_hitEffect = new EffectList();
    public EffectList m_destroyedEffect = new EffectList();
    public GameObject m_spawnWhenDestroyed;
    public ZNetView m_nview;

    void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview != null && m_nview.IsValid()) m_nview.Register<HitData>("Damage", RPC_Damage);
    }

    public DestructibleType GetDestructibleType() => m_destructibleType;
    public void Damage(HitData hit) { if (m_nview != null && m_nview.IsValid()) m_nview.InvokeRPC("Damage", hit); }

    public void RPC_Damage(long sender, HitData hit)
    {
        if (!m_nview.IsOwner()) return;
        float damage = DestructibleDamage.Of(hit, m_damages, m_minToolTier, true, true, true);
        if (damage <= 0f) return;
        m_hitEffect.Create(hit.m_point, Quaternion.identity);
        if (!DestructibleDamage.Apply(m_nview, m_health, damage, out _)) return;
        m_destroyedEffect.Create(transform.position, transform.rotation);
        if (m_spawnWhenDestroyed != null) UnityEngine.Object.Instantiate(m_spawnWhenDestroyed, transform.position, transform.rotation);
        m_nview.Destroy();
    }
}

// A rock in one piece: pickaxe damage breaks it.
public class MineRock : MonoBehaviour, IDestructible
{
    public string m_name = "";
    public float m_health = 50f;
    public int m_minToolTier;
    public HitData.DamageModifiers m_damageModifiers;
    public EffectList m_hitEffect = new EffectList();
    public EffectList m_destroyedEffect = new EffectList();
    public ZNetView m_nview;

    void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview != null && m_nview.IsValid()) m_nview.Register<HitData>("Damage", RPC_Damage);
    }

    public DestructibleType GetDestructibleType() => DestructibleType.Default;
    public void Damage(HitData hit) { if (m_nview != null && m_nview.IsValid()) m_nview.InvokeRPC("Damage", hit); }

    public void RPC_Damage(long sender, HitData hit)
    {
        if (!m_nview.IsOwner()) return;
        float damage = DestructibleDamage.Of(hit, m_damageModifiers, m_minToolTier, false, true, false);
        if (damage <= 0f) return;
        m_hitEffect.Create(hit.m_point, Quaternion.identity);
        if (!DestructibleDamage.Apply(m_nview, m_health, damage, out _)) return;
        m_destroyedEffect.Create(transform.position, transform.rotation);
        m_nview.Destroy();
    }
}

// A big rock made of areas, one per child collider, each mined away on its own; the rock goes when all are gone.
public class MineRock5 : MonoBehaviour, IDestructible
{
    public string m_name = "";
    public float m_health = 50f;
    public int m_minToolTier;
    public HitData.DamageModifiers m_damageModifiers;
    public EffectList m_hitEffect = new EffectList();
    public EffectList m_destroyedEffect = new EffectList();
    public ZNetView m_nview;
    public List<HitArea> m_hitAreas = new List<HitArea>();

    public class HitArea
    {
        public Collider m_collider;
        public float m_health;
    }

    void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_hitAreas = GetComponentsInChildren<Collider>(true).Where(c => c.gameObject != gameObject)
            .Select(c => new HitArea { m_collider = c, m_health = m_health }).ToList();
        if (m_nview == null || !m_nview.IsValid()) return;
        m_nview.Register<HitData, int>("Damage", RPC_Damage);
        LoadHealth();
    }

    // Reads every area's health from the ZDO (full health where nothing was stored yet).
    public void LoadHealth()
    {
        if (m_nview == null || !m_nview.IsValid()) return;
        byte[] data = m_nview.GetZDO().GetByteArray(ZDOVars.s_health);
        var pkg = data != null ? new ZPackage(data) : null;
        int stored = pkg != null ? pkg.ReadInt() : 0;
        for (int i = 0; i < m_hitAreas.Count; i++)
        {
            m_hitAreas[i].m_health = i < stored ? pkg.ReadSingle() : m_health;
            if (m_hitAreas[i].m_collider != null) m_hitAreas[i].m_collider.enabled = m_hitAreas[i].m_health > 0f;
        }
    }

    public void SaveHealth()
    {
        var pkg = new ZPackage();
        pkg.Write(m_hitAreas.Count);
        foreach (HitArea a in m_hitAreas) pkg.Write(a.m_health);
        m_nview.GetZDO().Set(ZDOVars.s_health, pkg.GetArray());
    }

    public DestructibleType GetDestructibleType() => DestructibleType.Default;

    // The area the hit landed on: the one owning the hit collider, else the live one nearest the hit point.
    public int GetAreaIndex(HitData hit)
    {
        int index = m_hitAreas.FindIndex(a => a.m_collider != null && a.m_collider == hit.m_hitCollider);
        if (index >= 0) return index;
        float best = float.MaxValue;
        for (int i = 0; i < m_hitAreas.Count; i++)
        {
            HitArea a = m_hitAreas[i];
            if (a.m_collider == null || a.m_health <= 0f) continue;
            float d = Vector3.Distance(a.m_collider.ClosestPoint(hit.m_point), hit.m_point);
            if (d < best) { best = d; index = i; }
        }
        return index;
    }

    public void Damage(HitData hit)
    {
        if (m_nview == null || !m_nview.IsValid()) return;
        int index = GetAreaIndex(hit);
        if (index >= 0) m_nview.InvokeRPC("Damage", hit, index);
    }

    public void RPC_Damage(long sender, HitData hit, int index)
    {
        if (!m_nview.IsOwner() || index < 0 || index >= m_hitAreas.Count) return;
        LoadHealth();
        HitArea area = m_hitAreas[index];
        if (area.m_health <= 0f) return;
        float damage = DestructibleDamage.Of(hit, m_damageModifiers, m_minToolTier, false, true, false);
        if (damage <= 0f) return;
        area.m_health -= damage;
        m_hitEffect.Create(hit.m_point, Quaternion.identity);
        if (area.m_health <= 0f)
        {
            if (area.m_collider != null) { area.m_collider.enabled = false; m_destroyedEffect.Create(area.m_collider.bounds.center, Quaternion.identity); }
        }
        SaveHealth();
        if (m_hitAreas.All(a => a.m_health <= 0f)) m_nview.Destroy();
    }
}

// Something that can be picked by hand (berries, mushrooms): the item goes to the picker, the plant goes.
public class Pickable : MonoBehaviour, Hoverable, Interactable
{
    public GameObject m_itemPrefab;
    public int m_amount = 1;
    public string m_overrideName = "";
    public ZNetView m_nview;

    void Awake() => m_nview = GetComponent<ZNetView>();

    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        if (hold || m_itemPrefab == null || user == null || m_nview == null || !m_nview.IsValid()) return false;
        if (user.GetInventory().AddItem(m_itemPrefab, m_amount) == null) return false;
        m_nview.Destroy();
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
    public string GetHoverName() => !string.IsNullOrEmpty(m_overrideName) ? m_overrideName
        : m_itemPrefab != null ? m_itemPrefab.GetComponent<ItemDrop>().m_itemData.m_shared.m_name : "";
    public string GetHoverText() => Localization.instance.Localize(GetHoverName() + "\n[<color=yellow><b>$KEY_Use</b></color>] $inventory_pickup");
}
