// Stand-in for the game's destructible world objects: trees and logs (chopped), rocks (mined), plain destructibles,
// and pickables. Health is kept on the object's ZDO; at 0 the object is destroyed.
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public enum DestructibleType { Default, Tree }

// What every breakable thing here shares (the stand-in's own base): health on the ZDO, damage applied by the owner,
// hit and destroyed effects. A hit counts only the damage kinds the thing takes, through its modifiers, and nothing
// from a tool of too low a tier.
public abstract class DestructibleBase : MonoBehaviour, IDestructible
{
    public float m_health = 50f;
    public int m_minToolTier;
    public HitData.DamageModifiers m_damages;
    public EffectList m_hitEffect = new EffectList();
    public EffectList m_destroyedEffect = new EffectList();
    public ZNetView m_nview;

    public virtual void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview != null && m_nview.IsValid()) m_nview.Register<HitData>("Damage", RPC_Damage);
    }

    public void Damage(HitData hit) { if (m_nview != null && m_nview.IsValid()) m_nview.InvokeRPC("Damage", hit); }

    // The part of the (resisted) damage this kind of thing takes.
    public abstract float Counted(HitData.DamageTypes d);

    public float DamageOf(HitData hit)
    {
        if (hit.m_toolTier < m_minToolTier)
        {
            if (hit.GetAttacker() is Player p) p.Message(MessageHud.MessageType.TopLeft, "$msg_toohard");
            return 0f;
        }
        HitData h = hit.Clone();
        h.ApplyResistance(m_damages, out HitData.DamageModifier _);
        return Mathf.Max(0f, Counted(h.m_damage));
    }

    public virtual void RPC_Damage(long sender, HitData hit)
    {
        if (!m_nview.IsOwner()) return;
        float damage = DamageOf(hit);
        if (damage <= 0f) return;
        m_hitEffect.Create(hit.m_point, Quaternion.identity);
        ZDO zdo = m_nview.GetZDO();
        float health = zdo.GetFloat(ZDOVars.s_health, m_health) - damage;
        zdo.Set(ZDOVars.s_health, health);
        if (health > 0f) return;
        m_destroyedEffect.Create(transform.position, transform.rotation);
        OnBroken();
        m_nview.Destroy();
    }

    public virtual void OnBroken() { }
}

// A standing tree: chop damage fells it, leaving its log.
public class TreeBase : DestructibleBase
{
    public GameObject m_logPrefab;

    public override float Counted(HitData.DamageTypes d) => d.m_chop;
    public override void OnBroken() { if (m_logPrefab != null) Instantiate(m_logPrefab, transform.position, transform.rotation); }
}

// A felled trunk: chopped until it falls apart.
public class TreeLog : DestructibleBase
{
    public override float Counted(HitData.DamageTypes d) => d.m_chop;
}

// Anything else that breaks (stumps, stones, pots): every kind of damage counts, through its modifiers.
public class Destructible : DestructibleBase
{
    public DestructibleType m_destructibleType = DestructibleType.Default;

    public DestructibleType GetDestructibleType() => m_destructibleType;
    public override float Counted(HitData.DamageTypes d) => d.m_chop + d.m_pickaxe + d.GetTotalDamage();
}

// A rock in one piece: pickaxe damage breaks it.
public class MineRock : DestructibleBase
{
    public override float Counted(HitData.DamageTypes d) => d.m_pickaxe;
}

// A big rock made of areas, one per child collider, each mined away on its own; the rock goes when all are gone.
public class MineRock5 : DestructibleBase
{
    public List<HitArea> m_hitAreas = new List<HitArea>();

    public class HitArea
    {
        public Collider m_collider;
        public float m_health;
    }

    public override void Awake()
    {
        m_hitAreas = GetComponentsInChildren<Collider>(true).Where(c => c.gameObject != gameObject)
            .Select(c => new HitArea { m_collider = c, m_health = m_health }).ToList();
        base.Awake();
        LoadHealth();
    }

    public override float Counted(HitData.DamageTypes d) => d.m_pickaxe;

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

    // Only the area hit takes the damage.
    public override void RPC_Damage(long sender, HitData hit)
    {
        if (!m_nview.IsOwner()) return;
        int index = GetAreaIndex(hit);
        if (index < 0) return;
        LoadHealth();
        HitArea area = m_hitAreas[index];
        if (area.m_health <= 0f) return;
        float damage = DamageOf(hit);
        if (damage <= 0f) return;
        area.m_health -= damage;
        m_hitEffect.Create(hit.m_point, Quaternion.identity);
        if (area.m_health <= 0f && area.m_collider != null)
        {
            area.m_collider.enabled = false;
            m_destroyedEffect.Create(area.m_collider.bounds.center, Quaternion.identity);
        }
        SaveHealth();
        if (m_hitAreas.All(a => a.m_health <= 0f)) m_nview.Destroy();
    }
}

// Something picked by hand (berries, mushrooms); only told apart from the breakable things here.
public class Pickable : MonoBehaviour { }
