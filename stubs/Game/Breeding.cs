// Stand-in for the game's Procreation, Growup and CharacterDrop: tame, fed creatures fall in love with a partner and
// give birth after a pregnancy; young ones grow into their adult prefab; dead creatures drop their loot.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Procreation : MonoBehaviour
{
    public float m_updateInterval = 10f;
    public float m_totalCheckRange = 10f;
    public int m_maxCreatures = 4;
    public float m_partnerCheckRange = 3f;
    public float m_pregnancyChance = 0.5f;
    public float m_pregnancyDuration = 10f;
    public int m_requiredLovePoints = 4;
    public GameObject m_offspring;
    public int m_minOffspringLevel;
    public float m_spawnOffset = 2f;
    public EffectList m_birthEffects = new EffectList();
    public EffectList m_loveEffects = new EffectList();

    public ZNetView m_nview;
    public Character m_character;
    public Tameable m_tameable;
    public float m_timer;

    void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_character = GetComponent<Character>();
        m_tameable = GetComponent<Tameable>();
    }

    void Update()
    {
        if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner()) return;
        m_timer += Time.deltaTime;
        if (m_timer < m_updateInterval) return;
        m_timer = 0f;
        Procreate();
    }

    // One breeding check on the owner: a due pregnancy ends in a birth; otherwise a ready creature with room around
    // it and a tame partner nearby may gain a love point, and enough of them make it pregnant.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Procreate()
    {
        if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner() || m_character == null || !m_character.IsTamed() || m_offspring == null) return;
        ZDO zdo = m_nview.GetZDO();
        if (IsPregnant())
        {
            if (IsDue()) GiveBirth();
            return;
        }
        if (!ReadyForProcreation()) return;

        string mine = Utils.GetPrefabName(gameObject), young = Utils.GetPrefabName(m_offspring);
        int count = 0;
        Character partner = null;
        foreach (Character c in Character.GetAllCharacters())
        {
            if (c == null || c.IsDead()) continue;
            string name = Utils.GetPrefabName(c.gameObject);
            float d = Vector3.Distance(c.transform.position, transform.position);
            if ((name == mine || name == young) && d < m_totalCheckRange) count++;
            if (c != m_character && name == mine && c.IsTamed() && d < m_partnerCheckRange) partner = c;
        }
        if (count >= m_maxCreatures || partner == null || UnityEngine.Random.value > m_pregnancyChance) return;

        int love = zdo.GetInt(ZDOVars.s_lovePoints) + 1;
        m_loveEffects?.Create(transform.position, transform.rotation);
        if (love >= m_requiredLovePoints)
        {
            love = 0;
            zdo.Set(ZDOVars.s_pregnant, ZNet.instance.GetTime().Ticks);
        }
        zdo.Set(ZDOVars.s_lovePoints, love);
    }

    // The young one appears behind its mother, as tame as she is and at least m_minOffspringLevel.
    public void GiveBirth()
    {
        m_nview.GetZDO().Set(ZDOVars.s_pregnant, 0L);
        Vector3 at = transform.position - transform.forward * m_spawnOffset;
        Quaternion rot = Quaternion.Euler(0f, UnityEngine.Random.Range(0, 360), 0f);
        GameObject child = Instantiate(m_offspring, at, rot);
        Character young = child.GetComponent<Character>();
        if (young != null)
        {
            if (m_character.IsTamed()) young.SetTamed(true);
            young.SetLevel(Mathf.Max(m_minOffspringLevel, m_character.GetLevel()));
        }
        m_birthEffects?.Create(at, rot);
    }

    public bool IsPregnant() => m_nview != null && m_nview.IsValid() && m_nview.GetZDO().GetLong(ZDOVars.s_pregnant, 0L) != 0L;

    public bool IsDue()
    {
        long since = m_nview.GetZDO().GetLong(ZDOVars.s_pregnant, 0L);
        return since != 0L && ZNet.instance != null && (ZNet.instance.GetTime() - new DateTime(since)).TotalSeconds > m_pregnancyDuration;
    }

    public bool ReadyForProcreation() => m_character != null && m_character.IsTamed() && !IsPregnant() && (m_tameable == null || !m_tameable.IsHungry());
}

public class Growup : MonoBehaviour
{
    public float m_growTime = 60f;
    public bool m_inheritTame = true;
    public GameObject m_grownPrefab;

    public ZNetView m_nview;
    public float m_timer;

    void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview != null && m_nview.IsValid() && m_nview.IsOwner() && ZNet.instance != null && m_nview.GetZDO().GetLong(ZDOVars.s_spawnTime, 0L) == 0L)
            m_nview.GetZDO().Set(ZDOVars.s_spawnTime, ZNet.instance.GetTime().Ticks);
    }

    void Update()
    {
        if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner()) return;
        m_timer += Time.deltaTime;
        if (m_timer < 5f) return;
        m_timer = 0f;
        GrowUpdate();
    }

    public double GetAge()
    {
        long spawned = m_nview.GetZDO().GetLong(ZDOVars.s_spawnTime, 0L);
        return spawned == 0L || ZNet.instance == null ? 0.0 : (ZNet.instance.GetTime() - new DateTime(spawned)).TotalSeconds;
    }

    // Once old enough the young one is replaced by its grown prefab, keeping its place, level and (if inherited)
    // its tameness.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void GrowUpdate()
    {
        if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner() || m_grownPrefab == null || GetAge() < m_growTime) return;
        Character young = GetComponent<Character>();
        GameObject grown = Instantiate(m_grownPrefab, transform.position, transform.rotation);
        Character adult = grown.GetComponent<Character>();
        if (adult != null && young != null)
        {
            if (m_inheritTame && young.IsTamed()) adult.SetTamed(true);
            adult.SetLevel(young.GetLevel());
        }
        m_nview.Destroy();
    }
}

public class CharacterDrop : MonoBehaviour
{
    [Serializable]
    public class Drop
    {
        public GameObject m_prefab;
        public int m_amountMin = 1;
        public int m_amountMax = 1;
        public float m_chance = 1f;
        public bool m_levelMultiplier = true;
    }

    public List<Drop> m_drops = new List<Drop>();

    public Character m_character;

    void Awake()
    {
        m_character = GetComponent<Character>();
        if (m_character != null) m_character.m_onDeath += OnDeath;
    }

    void OnDeath()
    {
        ZNetView view = GetComponent<ZNetView>();
        if (view != null && view.IsValid() && !view.IsOwner()) return;
        Vector3 center = transform.position + Vector3.up * 0.75f;
        foreach (KeyValuePair<GameObject, int> drop in GenerateDropList())
            for (int i = 0; i < drop.Value; i++)
            {
                Vector3 offset = UnityEngine.Random.insideUnitSphere * 0.5f;
                offset.y = Mathf.Abs(offset.y);
                Instantiate(drop.Key, center + offset, Quaternion.Euler(0f, UnityEngine.Random.Range(0, 360), 0f));
            }
    }

    // What this death drops: each entry by its chance, its amount times the level when it says so.
    public List<KeyValuePair<GameObject, int>> GenerateDropList()
    {
        var list = new List<KeyValuePair<GameObject, int>>();
        int level = m_character != null ? Mathf.Max(1, m_character.GetLevel()) : 1;
        foreach (Drop d in m_drops)
        {
            if (d == null || d.m_prefab == null || UnityEngine.Random.value > d.m_chance) continue;
            int amount = UnityEngine.Random.Range(d.m_amountMin, d.m_amountMax + 1);
            // Amounts scale with the level itself here, so level 3 drops three times as many; the
            // game doubles them per star, so level 3 drops four times as many.
            if (d.m_levelMultiplier) amount *= level;
            if (amount > 0) list.Add(new KeyValuePair<GameObject, int>(d.m_prefab, amount));
        }
        return list;
    }
}
