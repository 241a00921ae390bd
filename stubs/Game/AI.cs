// Stand-in for the game's creature AI (BaseAI, MonsterAI, AnimalAI): on the owner each physics step a creature is
// ridden, sleeps, walks to food and eats it when hungry, follows its target, or stands still. No hunting or fighting.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class BaseAI : MonoBehaviour
{
    public float m_viewRange = 50f;
    public EffectList m_alertedEffects = new EffectList();
    public EffectList m_idleSound = new EffectList();
    public string m_pathAgentType = "Humanoid";
    public float m_jumpInterval;
    public float m_randomMoveInterval = 5f;
    public float m_randomMoveRange = 4f;
    public bool m_avoidFire;
    public bool m_afraidOfFire;
    public bool m_avoidWater = true;
    public bool m_passiveAggresive;

    public Character m_character;
    public ZNetView m_nview;
    public bool m_alerted;
    public GameObject m_follow;
    public Action<ItemDrop> m_onConsumedItem;

    public virtual void Awake()
    {
        m_character = GetComponent<Character>();
        m_nview = GetComponent<ZNetView>();
        if (m_nview != null && m_nview.IsValid()) m_alerted = m_nview.GetZDO().GetBool(ZDOVars.s_alert);
    }

    public virtual void FixedUpdate()
    {
        if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner() || m_character == null || m_character.IsDead()) return;
        UpdateAI(Time.fixedDeltaTime);
    }

    // False when this machine does not run the creature; the subclasses do nothing more then. (Idle sounds are not
    // played: there is no audio.)
    public virtual bool UpdateAI(float dt) => m_nview != null && m_nview.IsValid() && m_nview.IsOwner();

    public GameObject GetFollowTarget() => m_follow;
    public void SetFollowTarget(GameObject go) => m_follow = go;

    public bool IsAlerted() => m_alerted;

    public void SetAlerted(bool alert)
    {
        if (m_alerted == alert) return;
        m_alerted = alert;
        if (m_nview != null && m_nview.IsValid() && m_nview.IsOwner()) m_nview.GetZDO().Set(ZDOVars.s_alert, alert);
        if (alert) m_alertedEffects?.Create(transform.position, transform.rotation);
    }

    public void StopMoving()
    {
        if (m_character != null) m_character.SetMoveDir(Vector3.zero);
    }

    // Heads for a point on the ground; true once within dist of it.
    public bool MoveTo(Vector3 point, float dist, bool run)
    {
        // The creature heads straight at the point with no path finding or obstacle checks, unlike
        // the game's BaseAI, which follows a computed path.
        Vector3 to = point - transform.position;
        to.y = 0f;
        float d = to.magnitude;
        if (d <= dist)
        {
            StopMoving();
            return true;
        }
        m_character.SetMoveDir(to / d);
        m_character.SetLookDir(to / d);
        m_character.SetRun(run);
        return false;
    }

    // Walks after the target, stopping about 3 m from it, running when it is far off.
    public void Follow(GameObject target, float dt)
    {
        Vector3 at = target.transform.position;
        if (MoveTo(at, 3f, Utils.DistanceXZ(at, transform.position) > 10f))
        {
            Vector3 to = at - transform.position;
            to.y = 0f;
            if (to.sqrMagnitude > 0.01f) m_character.SetLookDir(to.normalized);
        }
    }

    // Players and every tame creature form one side. Wild creatures of another faction are their enemies; wild
    // animals (AnimalsVeg) are no other wild creature's enemy; different monster factions fight each other.
    public static bool IsEnemy(Character a, Character b)
    {
        if (a == null || b == null || a == b) return false;
        Character.Faction fa = a.IsTamed() ? Character.Faction.Players : a.m_faction;
        Character.Faction fb = b.IsTamed() ? Character.Faction.Players : b.m_faction;
        if (fa == fb) return false;
        if (fa == Character.Faction.Players || fb == Character.Faction.Players) return true;
        return fa != Character.Faction.AnimalsVeg && fb != Character.Faction.AnimalsVeg;
    }
}

public class MonsterAI : BaseAI
{
    public float m_alertRange = 9999f;
    public bool m_fleeIfHurtWhenTargetCantBeReached = true;
    public float m_fleeIfLowHealth;
    public bool m_circulateWhileCharging;
    public float m_interceptTimeMax;
    public float m_circleTargetInterval;
    public float m_minAttackInterval;
    public bool m_attackPlayerObjects = true;
    public bool m_enableHuntPlayer;
    public bool m_sleeping;
    public float m_wakeupRange = 5f;
    public List<ItemDrop> m_consumeItems = new List<ItemDrop>();
    public float m_consumeRange = 2f;
    public float m_consumeSearchRange = 5f;
    public float m_consumeSearchInterval = 10f;

    public Tameable m_tamable;
    public ItemDrop m_consumeTarget;
    public float m_consumeSearchTimer;

    static readonly int s_sleepingFlag = ZSyncAnimation.GetHash("sleeping");
    static readonly int s_sleepingState = Animator.StringToHash("Sleeping");
    static readonly int s_idleState = Animator.StringToHash("Idle");

    public override void Awake()
    {
        base.Awake();
        m_tamable = GetComponent<Tameable>();
        m_consumeSearchTimer = m_consumeSearchInterval;
        if (m_sleeping && m_nview != null && m_nview.IsValid() && m_nview.IsOwner()) m_nview.GetZDO().Set(ZDOVars.s_sleeping, true);
    }

    void Start()
    {
        if (IsSleeping()) ShowSleep(true);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override bool UpdateAI(float dt)
    {
        if (!base.UpdateAI(dt)) return false;
        Sadle saddle = m_tamable != null ? m_tamable.m_saddle : null;
        if (saddle != null && saddle.isActiveAndEnabled && saddle.UpdateRiding(dt)) return true;
        // Nothing wakes a sleeper here but a call to Wakeup, and m_wakeupRange is never read; in
        // the game a player coming near wakes a sleeping monster.
        if (IsSleeping())
        {
            StopMoving();
            return true;
        }
        if (UpdateConsumeItem(dt)) return true;
        if (m_follow != null) Follow(m_follow, dt);
        else StopMoving();
        return true;
    }

    // A hungry tameable looks for food it eats lying nearby, walks to it and eats it.
    public bool UpdateConsumeItem(float dt)
    {
        if (m_consumeItems == null || m_consumeItems.Count == 0 || m_tamable == null || !m_tamable.IsHungry())
        {
            m_consumeTarget = null;
            return false;
        }
        m_consumeSearchTimer += dt;
        if (m_consumeTarget == null && m_consumeSearchTimer >= m_consumeSearchInterval)
        {
            m_consumeSearchTimer = 0f;
            m_consumeTarget = FindClosestConsumableItem(m_consumeSearchRange);
        }
        if (m_consumeTarget == null) return false;
        float reach = m_consumeRange + (m_character != null ? m_character.GetRadius() : 0f);
        if (!MoveTo(m_consumeTarget.transform.position, reach, false)) return true;
        ItemDrop item = m_consumeTarget;
        m_consumeTarget = null;
        m_onConsumedItem?.Invoke(item);
        if (item.m_nview != null && item.m_nview.IsValid()) item.m_nview.Destroy();
        else Destroy(item.gameObject);
        return true;
    }

    public ItemDrop FindClosestConsumableItem(float range)
    {
        ItemDrop best = null;
        float bestDist = float.MaxValue;
        foreach (Collider c in Physics.OverlapSphere(transform.position, range, LayerMask.GetMask("item")))
        {
            ItemDrop drop = c.GetComponentInParent<ItemDrop>();
            if (drop == null || !CanConsume(drop)) continue;
            float d = Vector3.Distance(drop.transform.position, transform.position);
            if (d < bestDist) { best = drop; bestDist = d; }
        }
        return best;
    }

    public bool CanConsume(ItemDrop drop)
    {
        string name = Utils.GetPrefabName(drop.gameObject);
        foreach (ItemDrop food in m_consumeItems)
            if (food != null && food.name == name) return true;
        return false;
    }

    public bool IsSleeping() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetBool(ZDOVars.s_sleeping, m_sleeping) : m_sleeping;

    public void Sleep()
    {
        if (IsSleeping()) return;
        m_sleeping = true;
        if (m_nview != null && m_nview.IsValid()) m_nview.GetZDO().Set(ZDOVars.s_sleeping, true);
        StopMoving();
        ShowSleep(true);
    }

    public void Wakeup()
    {
        if (!IsSleeping()) return;
        m_sleeping = false;
        if (m_nview != null && m_nview.IsValid()) m_nview.GetZDO().Set(ZDOVars.s_sleeping, false);
        ShowSleep(false);
    }

    // The synced "sleeping" flag, and the animator's sleeping or idle state.
    void ShowSleep(bool sleeping)
    {
        ZSyncAnimation zanim = GetComponent<ZSyncAnimation>();
        if (zanim != null) zanim.SetBool(s_sleepingFlag, sleeping);
        Animator animator = GetComponentInChildren<Animator>();
        int state = sleeping ? s_sleepingState : s_idleState;
        if (animator != null && animator.HasState(0, state)) animator.Play(state, 0, 0f);
    }
}

public class AnimalAI : BaseAI
{
    public float m_timeToSafe = 4f;

    /// <summary>
    /// Animals never flee here and m_timeToSafe is not read; the game's AnimalAI runs from a threat
    /// until it has felt safe for that long.
    /// </summary>
    public override bool UpdateAI(float dt)
    {
        if (!base.UpdateAI(dt)) return false;
        if (m_follow != null) Follow(m_follow, dt);
        else StopMoving();
        return true;
    }
}
