// Stand-in for the game's combat types: HitData (damage types, resistances, armour), status effects and SEMan, melee
// Attack, Projectile's hit-object lookup and WeakSpot.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class HitData
{
    public enum DamageModifier { Normal, Resistant, Weak, Immune, VeryWeak, SlightlyWeak }

    [Serializable]
    public struct DamageTypes
    {
        public float m_damage, m_blunt, m_slash, m_pierce, m_chop, m_pickaxe, m_frost;

        public void Modify(float multiplier)
        {
            m_damage *= multiplier; m_blunt *= multiplier; m_slash *= multiplier; m_pierce *= multiplier;
            m_chop *= multiplier; m_pickaxe *= multiplier; m_frost *= multiplier;
        }

        // What a creature takes: everything but the tool damages (chop, pickaxe).
        public float GetTotalDamage() => m_damage + m_blunt + m_slash + m_pierce + m_frost;
    }

    [Serializable]
    public struct DamageModifiers
    {
        public DamageModifier m_blunt, m_slash, m_pierce, m_pickaxe, m_fire, m_frost, m_poison;

        public static float Factor(DamageModifier mod)
        {
            switch (mod)
            {
                case DamageModifier.Resistant: return 0.5f;
                case DamageModifier.Weak: return 1.5f;
                case DamageModifier.VeryWeak: return 2f;
                case DamageModifier.Immune: return 0f;
                // SlightlyWeak falls through to the default factor of 1 here, so it does not raise
                // damage, unlike the game, which scales it by 1.25.
                default: return 1f;
            }
        }
    }

    public DamageTypes m_damage;
    public Vector3 m_point;
    public Vector3 m_dir;
    public Collider m_hitCollider;
    public short m_toolTier;
    public Character m_attackerCharacter;

    public HitData Clone() => (HitData)MemberwiseClone();

    public void SetAttacker(Character attacker) => m_attackerCharacter = attacker;

    // The attacker while it lives.
    public Character GetAttacker() => m_attackerCharacter != null ? m_attackerCharacter : null;

    public float GetTotalDamage() => m_damage.GetTotalDamage();

    // Each damage type is scaled by the target's modifier for it (chop by none); the modifier of the largest type is
    // reported.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ApplyResistance(DamageModifiers modifiers, out DamageModifier significantModifier)
    {
        significantModifier = DamageModifier.Normal;
        float biggest = 0f;
        Scale(ref m_damage.m_blunt, modifiers.m_blunt, ref biggest, ref significantModifier);
        Scale(ref m_damage.m_slash, modifiers.m_slash, ref biggest, ref significantModifier);
        Scale(ref m_damage.m_pierce, modifiers.m_pierce, ref biggest, ref significantModifier);
        Scale(ref m_damage.m_chop, DamageModifier.Normal, ref biggest, ref significantModifier);
        Scale(ref m_damage.m_pickaxe, modifiers.m_pickaxe, ref biggest, ref significantModifier);
        Scale(ref m_damage.m_frost, modifiers.m_frost, ref biggest, ref significantModifier);
    }

    static void Scale(ref float damage, DamageModifier mod, ref float biggest, ref DamageModifier significant)
    {
        if (damage > biggest) { biggest = damage; significant = mod; }
        damage *= DamageModifiers.Factor(mod);
    }

    // Armour takes its value off a damage at least twice as big; a smaller damage is cut to d²/(4·armour).
    public void ApplyArmor(float ac)
    {
        // Each damage type is cut on its own here, but the game cuts the summed damage once and
        // scales every type by that ratio. With armour 10 and 20 blunt plus 20 slash, each type
        // here becomes 20·20/40 = 10, for 20 in all, where the game's 40 − 10 leaves 30.
        if (ac <= 0f) return;
        m_damage.m_damage = ApplyArmor(m_damage.m_damage, ac);
        m_damage.m_blunt = ApplyArmor(m_damage.m_blunt, ac);
        m_damage.m_slash = ApplyArmor(m_damage.m_slash, ac);
        m_damage.m_pierce = ApplyArmor(m_damage.m_pierce, ac);
        m_damage.m_frost = ApplyArmor(m_damage.m_frost, ac);
    }

    public static float ApplyArmor(float dmg, float ac)
    {
        if (dmg <= 0f || ac <= 0f) return dmg;
        return ac < dmg / 2f ? dmg - ac : dmg * dmg / (4f * ac);
    }
}

// A timed effect on a character (e.g. the roar's weakness); ObjectDB holds the templates, SEMan the live copies.
public class StatusEffect : ScriptableObject
{
    public string m_name = "";
    public string m_tooltip = "";
    public float m_ttl;
    public float m_time;

    public int NameHash() => name.GetStableHashCode();
    public void UpdateStatusEffect(float dt) => m_time += dt;
    public bool IsDone() => m_ttl > 0f && m_time > m_ttl;
    public void ResetTime() => m_time = 0f;
}

// The status effects on one character, ticked by the character's Update.
public class SEMan
{
    public static readonly int s_statusEffectBurning = "Burning".GetStableHashCode();
    public static readonly int s_statusEffectPoison = "Poison".GetStableHashCode();
    public static readonly int s_statusEffectSpirit = "Spirit".GetStableHashCode();
    public static readonly int s_statusEffectSmoked = "Smoked".GetStableHashCode();

    public Character m_character;
    public List<StatusEffect> m_statusEffects = new List<StatusEffect>();

    public SEMan(Character character) => m_character = character;

    public StatusEffect AddStatusEffect(int nameHash, bool resetTime = false, int itemLevel = 0, float skillLevel = 0f)
    {
        StatusEffect have = GetStatusEffect(nameHash);
        if (have != null) { if (resetTime) have.ResetTime(); return have; }
        StatusEffect template = ObjectDB.instance != null ? ObjectDB.instance.GetStatusEffect(nameHash) : null;
        return template != null ? AddStatusEffect(template, resetTime, itemLevel, skillLevel) : null;
    }

    public StatusEffect AddStatusEffect(StatusEffect statusEffect, bool resetTime = false, int itemLevel = 0, float skillLevel = 0f)
    {
        if (statusEffect == null) return null;
        StatusEffect have = GetStatusEffect(statusEffect.NameHash());
        if (have != null) { if (resetTime) have.ResetTime(); return have; }
        // itemLevel and skillLevel are ignored and the new copy gets no setup with the character,
        // unlike the game, which sets up both the character and the level when adding an effect.
        StatusEffect se = UnityEngine.Object.Instantiate(statusEffect);
        se.name = statusEffect.name;
        se.ResetTime();
        m_statusEffects.Add(se);
        return se;
    }

    public bool RemoveStatusEffect(int nameHash, bool quiet = false)
    {
        StatusEffect se = GetStatusEffect(nameHash);
        if (se == null) return false;
        m_statusEffects.Remove(se);
        return true;
    }

    public StatusEffect GetStatusEffect(int nameHash) => m_statusEffects.Find(s => s != null && s.NameHash() == nameHash);
    public bool HaveStatusEffect(int nameHash) => GetStatusEffect(nameHash) != null;

    public void Update(float dt)
    {
        foreach (StatusEffect se in m_statusEffects.ToArray())
        {
            se.UpdateStatusEffect(dt);
            if (se.IsDone()) m_statusEffects.Remove(se);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    // No status effect of this stand-in changes speed; the hook is where the plugin adds its own.
    public void ApplyStatusEffectSpeedMods(ref float speed, Vector3 dir) { }
}

// A melee swing of a weapon: it lands (OnAttackTrigger) m_triggerTime after the start and ends after m_duration.
[Serializable]
public class Attack
{
    public enum AttackType { Horizontal }

    public static readonly int m_attackMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "piece_nonsolid",
        "character", "hitbox", "character_noenv", "vehicle");
    public static readonly int m_attackMaskTerrain = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "piece_nonsolid",
        "terrain", "character", "hitbox", "character_noenv", "vehicle");

    public AttackType m_attackType = AttackType.Horizontal;
    public string m_attackAnimation = "";
    public int m_attackRandomAnimations;
    public float m_attackStamina = 20f;
    public bool m_hitTerrain = true;
    public bool m_hitFriendly;
    public float m_attackRange = 1.5f;
    public float m_attackHeight = 0.6f;
    public float m_attackOffset;
    public float m_attackAngle = 90f;
    public float m_attackRayWidth;
    public float m_attackRayWidthCharExtra;
    public float m_attackHeightChar1;
    public float m_triggerTime = 0.3f;
    public float m_duration = 0.8f;
    public EffectList m_startEffect = new EffectList();

    // Runtime state of a started attack.
    public Humanoid m_character;
    public ItemDrop.ItemData m_weapon;
    public float m_time;
    public bool m_triggered;

    public Attack Clone() => (Attack)MemberwiseClone();

    public bool Start(Humanoid character, ZSyncAnimation zanim, ItemDrop.ItemData weapon)
    {
        // m_attackStamina is never checked or spent here, whereas the game refuses an attack
        // without enough stamina and takes it at the start.
        if (character == null || weapon == null) return false;
        m_character = character; m_weapon = weapon;
        m_time = 0f; m_triggered = false;
        if (!string.IsNullOrEmpty(m_attackAnimation)) zanim?.SetTrigger(m_attackAnimation);
        m_startEffect?.Create(character.transform.position, character.transform.rotation, character.transform);
        return true;
    }

    public void Update(float dt)
    {
        m_time += dt;
        if (!m_triggered && m_time >= m_triggerTime && m_character != null)
        {
            m_triggered = true;
            OnAttackTrigger();
        }
    }

    public bool IsDone() => m_time >= m_duration || m_character == null;

    public Transform GetAttackOrigin() => m_character.transform;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnAttackTrigger()
    {
        m_weapon.m_shared.m_triggerEffect?.Create(m_character.transform.position, m_character.transform.rotation);
        DoAreaAttack();
    }

    // Every other living character within reach in front of the attacker (and not its friend) takes the weapon's damage.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DoAreaAttack()
    {
        // Only characters are targets here, found by flat distance and angle. The game's attack
        // also strikes pieces and other damageable objects through physics queries on its layer
        // masks, which nothing in this stub uses.
        Transform origin = GetAttackOrigin();
        Vector3 forward = Character.Flat(m_character.transform.forward, Vector3.forward);
        float reach = m_attackRange + m_character.GetRadius();
        foreach (Character c in Character.GetAllCharacters().ToArray())
        {
            if (c == null || c == m_character || c.IsDead()) continue;
            if (!m_hitFriendly && !BaseAI.IsEnemy(m_character, c)) continue;
            Vector3 to = Character.Flat(c.transform.position - origin.position, Vector3.zero);
            if (to.magnitude - c.GetRadius() > reach) continue;
            if (to.sqrMagnitude > 0.01f && Vector3.Angle(forward, to) > m_attackAngle * 0.5f) continue;
            var hit = new HitData
            {
                m_damage = m_weapon.GetDamage(),
                m_toolTier = (short)m_weapon.m_shared.m_toolTier,
                m_dir = to.sqrMagnitude > 0.01f ? to.normalized : forward,
                m_hitCollider = c.m_collider,
            };
            hit.m_point = c.m_collider != null ? c.m_collider.ClosestPoint(origin.position + Vector3.up * m_attackHeight) : c.transform.position;
            hit.SetAttacker(m_character);
            c.Damage(hit);
            m_weapon.m_shared.m_hitEffect?.Create(hit.m_point, Quaternion.identity);
        }
    }
}

public static class Projectile
{
    // The object a collider belongs to: its nearest networked parent, or the collider's own object.
    public static GameObject FindHitObject(Collider collider)
    {
        if (collider == null) return null;
        ZNetView view = collider.GetComponentInParent<ZNetView>();
        return view != null ? view.gameObject : collider.gameObject;
    }
}

// A creature's weak point collider; nothing in this stand-in treats it differently.
public class WeakSpot : MonoBehaviour { }
