// Stand-in for the game's Character: a living creature or player with health and level kept on its ZDO, walking on
// its Rigidbody toward a move direction, jumping, and the damage path RPC_Damage → ApplyDamage → CheckDeath → OnDeath.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Character : MonoBehaviour
{
    public enum Faction { Players, AnimalsVeg, ForestMonsters, PlainsMonsters }
    public enum GroundTiltType { None, Pitch }

    static readonly List<Character> s_characters = new List<Character>();

    public string m_name = "";
    public string m_group = "";
    public Faction m_faction = Faction.AnimalsVeg;
    public bool m_boss;
    public Transform m_eye;
    public float m_walkSpeed = 1.6f;
    public float m_speed = 4f;
    public float m_turnSpeed = 300f;
    public float m_runSpeed = 7f;
    public float m_runTurnSpeed = 300f;
    public float m_acceleration = 1f;
    public float m_jumpForce = 8f;
    public float m_jumpForceForward;
    public float m_jumpStaminaUsage = 10f;
    public bool m_canSwim = true;
    public float m_swimSpeed = 2f;
    public float m_swimDepth = 2f;
    public bool m_tolerateWater = true;
    public bool m_tolerateFire;
    public bool m_tolerateSmoke = true;
    public bool m_staggerWhenBlocked = true;
    public float m_staggerDamageFactor;
    public float m_health = 10f;
    public HitData.DamageModifiers m_damageModifiers;
    public GroundTiltType m_groundTilt;
    public EffectList m_deathEffects = new EffectList();

    // Runtime state.
    public ZNetView m_nview;
    public Rigidbody m_body;
    public Collider m_collider;
    public ZSyncAnimation m_zanim;
    public Animator m_animator;
    public SEMan m_seman;
    public Action m_onDeath;
    public Vector3 m_moveDir;
    public Vector3 m_lookDir = Vector3.forward;
    public Quaternion m_lookYaw = Quaternion.identity;
    public Vector3 m_currentVel;
    public Vector3 m_groundTiltNormal = Vector3.up;
    public Rigidbody m_lastGroundBody;
    public HitData m_lastHit;
    public bool m_run, m_walk, m_sliding, m_dead;
    public int m_level = 1;
    public float m_localHealth = -1f;

    static readonly int s_forwardSpeed = ZSyncAnimation.GetHash("forward_speed");
    static readonly int s_sidewaySpeed = ZSyncAnimation.GetHash("sideway_speed");
    static readonly int s_onGround = ZSyncAnimation.GetHash("onGround");

    public virtual void Awake()
    {
        s_characters.Add(this);
        m_nview = GetComponent<ZNetView>();
        m_body = GetComponent<Rigidbody>();
        m_collider = GetComponent<Collider>();
        m_zanim = GetComponent<ZSyncAnimation>();
        m_animator = GetComponentInChildren<Animator>();
        m_seman = new SEMan(this);
        m_lookDir = transform.forward;
        m_lookYaw = Quaternion.LookRotation(Flat(transform.forward, Vector3.forward));
        if (m_eye == null) m_eye = transform.Find("EyePos");
        if (m_eye == null)
        {
            m_eye = new GameObject("EyePos").transform;
            m_eye.SetParent(transform, false);
            m_eye.localPosition = new Vector3(0f, GetHeight() * 0.9f, 0f);
        }
        if (m_nview == null || !m_nview.IsValid()) return;
        m_nview.Register<HitData>("RPC_Damage", RPC_Damage);
        // A new creature's health stays unset until it changes, and reads as its maximum (GetHealth).
    }

    public virtual void OnDestroy() => s_characters.Remove(this);

    public virtual void Update()
    {
        if (m_nview != null && m_nview.IsValid() && m_nview.IsOwner() && !IsDead()) m_seman.Update(Time.deltaTime);
    }

    public virtual void FixedUpdate()
    {
        if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner() || IsDead()) return;
        UpdateMotion(Time.fixedDeltaTime);
    }

    public static List<Character> GetAllCharacters() => s_characters;

    public static void GetCharactersInRange(Vector3 point, float radius, List<Character> characters)
    {
        foreach (Character c in s_characters)
            if (c != null && Vector3.Distance(c.transform.position, point) < radius) characters.Add(c);
    }

    // ---- movement ----

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateMotion(float dt)
    {
        UpdateWalking(dt);
        UpdateGroundTilt(dt);
        if (m_zanim == null || m_body == null) return;
        Vector3 local = transform.InverseTransformDirection(m_body.linearVelocity);
        m_zanim.SetFloat(s_forwardSpeed, local.z);
        m_zanim.SetFloat(s_sidewaySpeed, local.x);
        m_zanim.SetBool(s_onGround, IsOnGround());
    }

    // On the ground the body takes the wanted horizontal velocity at once (its vertical speed is kept); in the air it
    // keeps its own. The character turns toward its look direction.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateWalking(float dt)
    {
        if (m_body == null || IsAttached()) return;
        Vector3 dir = Vector3.ClampMagnitude(Flat(m_moveDir, Vector3.zero), 1f);
        float speed = m_run ? m_runSpeed : m_walk ? m_walkSpeed : m_speed;
        GetSEMan().ApplyStatusEffectSpeedMods(ref speed, dir);
        // m_acceleration is not read here, so the velocity jumps straight to the wanted one; the
        // game's Character eases toward it at that rate.
        m_currentVel = dir * speed;
        if (IsOnGround())
        {
            Vector3 v = m_body.linearVelocity;
            m_body.linearVelocity = new Vector3(m_currentVel.x, v.y, m_currentVel.z);
        }
        Quaternion want = m_lookYaw;
        float turn = (m_run ? m_runTurnSpeed : m_turnSpeed) * dt;
        transform.rotation = Quaternion.RotateTowards(transform.rotation, want, turn);
    }

    // The ground is flat, so a tilting creature's ground normal is straight up.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateGroundTilt(float dt)
    {
        if (m_groundTilt == GroundTiltType.None) return;
        m_groundTiltNormal = Vector3.up;
    }

    public float GroundHeight(Vector3 p) => ZoneSystem.instance != null ? ZoneSystem.instance.GetGroundHeight(p) : 0f;

    public bool IsOnGround()
    {
        if (m_body == null) return true;
        // Grounded here means at most 0.05 above the zone's ground height and not rising, so
        // standing on a rock or a building does not count; the game's Character tracks its
        // collider contacts instead.
        return transform.position.y <= GroundHeight(transform.position) + 0.05f && m_body.linearVelocity.y <= 0.01f;
    }

    public void SetMoveDir(Vector3 dir) => m_moveDir = dir;
    public void SetRun(bool run) => m_run = run;
    public void SetWalk(bool walk) => m_walk = walk;

    public void SetLookDir(Vector3 dir, float transitionTime = 0f)
    {
        if (dir.sqrMagnitude < 1e-6f) return;
        m_lookDir = dir.normalized;
        Vector3 flat = Flat(dir, Vector3.zero);
        if (flat.sqrMagnitude > 1e-6f) m_lookYaw = Quaternion.LookRotation(flat);
    }

    public virtual Vector3 GetLookDir() => m_lookDir;

    public void Jump(bool force = false)
    {
        if (m_body == null || IsDead() || !IsOnGround()) return;
        if (!force && (InAttack() || IsStaggering() || IsAttached())) return;
        Vector3 v = m_body.linearVelocity;
        v.y = m_jumpForce;
        v += transform.forward * m_jumpForceForward;
        m_body.linearVelocity = v;
        m_zanim?.SetTrigger("jump");
    }

    public Vector3 GetVelocity() => m_body != null ? m_body.linearVelocity : Vector3.zero;

    public float GetRadius() => m_collider is CapsuleCollider c ? c.radius * Mathf.Max(transform.lossyScale.x, transform.lossyScale.z)
        : m_collider != null ? Mathf.Max(m_collider.bounds.extents.x, m_collider.bounds.extents.z) : 0.5f;

    public float GetHeight() => m_collider is CapsuleCollider c ? c.height * transform.lossyScale.y
        : m_collider != null ? m_collider.bounds.size.y : 2f;

    public Vector3 GetCenterPoint() => m_collider != null ? m_collider.bounds.center : transform.position + Vector3.up * GetHeight() * 0.5f;

    // There is no stagger in this stand-in.
    public bool IsStaggering() => false;

    // ---- health and level ----

    public float GetHealth()
    {
        if (m_nview != null && m_nview.IsValid()) return m_nview.GetZDO().GetFloat(ZDOVars.s_health, GetMaxHealth());
        return m_localHealth < 0f ? GetMaxHealth() : m_localHealth;
    }

    public void SetHealth(float health)
    {
        health = Mathf.Min(health, GetMaxHealth());
        if (m_nview != null && m_nview.IsValid()) m_nview.GetZDO().Set(ZDOVars.s_health, health);
        else m_localHealth = health;
    }

    // A monster's base health grows with its level: a ★1 (level 2) has twice as much.
    public float GetBaseMaxHealth() => IsPlayer() ? m_health : m_health * GetLevel();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public float GetMaxHealth()
    {
        if (m_nview != null && m_nview.IsValid()) return m_nview.GetZDO().GetFloat(ZDOVars.s_maxHealth, GetBaseMaxHealth());
        return GetBaseMaxHealth();
    }

    public void SetMaxHealth(float health)
    {
        if (m_nview != null && m_nview.IsValid()) m_nview.GetZDO().Set(ZDOVars.s_maxHealth, health);
        if (GetHealth() > health) SetHealth(health);
    }

    public int GetLevel() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetInt(ZDOVars.s_level, m_level) : m_level;

    // A new level sets the base maximum; a creature at full health stays at full health.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetLevel(int level)
    {
        level = Mathf.Max(1, level);
        bool full = GetHealth() >= GetMaxHealth() - 0.01f;
        m_level = level;
        if (m_nview != null && m_nview.IsValid())
        {
            m_nview.GetZDO().Set(ZDOVars.s_level, level);
            m_nview.GetZDO().Set(ZDOVars.s_maxHealth, GetBaseMaxHealth());
        }
        if (full) SetHealth(GetMaxHealth());
    }

    public bool IsTamed() => m_nview != null && m_nview.IsValid() && m_nview.GetZDO().GetBool(ZDOVars.s_tamed);

    public void SetTamed(bool tamed)
    {
        if (m_nview != null && m_nview.IsValid()) m_nview.GetZDO().Set(ZDOVars.s_tamed, tamed);
    }

    public bool IsDead() => m_dead;
    public virtual bool IsPlayer() => false;
    public virtual bool InAttack() => false;
    public virtual bool IsAttached() => false;
    public virtual bool InGodMode() => false;
    /// <summary>
    /// Always null and false here; the game's Character reports the ship it stands on or is
    /// attached to.
    /// </summary>
    public object GetStandingOnShip() => null;
    public bool IsAttachedToShip() => false;
    public SEMan GetSEMan() => m_seman ?? (m_seman = new SEMan(this));
    public string GetHoverName() => Localization.instance.Localize(m_name);

    // A creature has nobody to tell; Player shows it on the screen.
    public virtual void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null) { }

    // ---- damage ----

    [MethodImpl(MethodImplOptions.NoInlining)]
    public HitData.DamageModifiers GetDamageModifiers(WeakSpot weakspot = null) => m_damageModifiers;

    // Sent to the owner of the creature, which applies it.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Damage(HitData hit)
    {
        if (m_nview == null || !m_nview.IsValid() || hit == null) return;
        m_nview.InvokeRPC("RPC_Damage", hit);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_Damage(long sender, HitData hit)
    {
        if (m_nview == null || !m_nview.IsOwner() || IsDead() || hit == null || InGodMode()) return;
        hit.ApplyResistance(GetDamageModifiers(), out HitData.DamageModifier mod);
        ApplyDamage(hit, true, true, mod);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ApplyDamage(HitData hit, bool showDamageText, bool triggerEffects, HitData.DamageModifier mod = HitData.DamageModifier.Normal)
    {
        if (IsDead() || m_nview == null || !m_nview.IsValid()) return;
        // showDamageText, triggerEffects and mod are not used here; the game's Character shows
        // damage text, plays hit effects and can stagger from the hit.
        float damage = hit.GetTotalDamage();
        m_lastHit = hit;
        if (damage > 0f) m_nview.GetZDO().Set(ZDOVars.s_health, GetHealth() - damage);
        CheckDeath();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CheckDeath()
    {
        if (IsDead()) return;
        if (GetHealth() <= 0f) OnDeath();
    }

    // Death effects, the dead creature's drops and listeners, then the object leaves the world.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnDeath()
    {
        if (m_dead) return;
        m_dead = true;
        m_deathEffects?.Create(transform.position, transform.rotation, transform);
        m_onDeath?.Invoke();
        if (m_nview != null && m_nview.IsValid()) m_nview.Destroy();
        else Destroy(gameObject);
    }

    public static Vector3 Flat(Vector3 v, Vector3 fallback)
    {
        v.y = 0f;
        return v.sqrMagnitude > 1e-8f ? v : fallback;
    }
}
