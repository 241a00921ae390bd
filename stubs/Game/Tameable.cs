// Stand-in for the game's Tameable: a creature that grows tame once fed and left calm for its taming time, follows
// its tamer on command, and can wear the vanilla saddle (its Sadle object is shown while the ZDO says so).
using System;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Tameable : MonoBehaviour, Interactable, Hoverable
{
    public float m_fedDuration = 30f;
    public float m_tamingTime = 1800f;
    public EffectList m_tamedEffect = new EffectList();
    public EffectList m_sootheEffect = new EffectList();
    public EffectList m_petEffect = new EffectList();
    public bool m_commandable;
    public ItemDrop m_saddleItem;
    public Sadle m_saddle;
    public bool m_dropSaddleOnDeath = true;
    public Vector3 m_dropSaddleOffset = new Vector3(0f, 1f, 0f);
    public string m_levelUpOwnerSkill = "None";

    public ZNetView m_nview;
    public Character m_character;
    public MonsterAI m_monsterAI;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_character = GetComponent<Character>();
        m_monsterAI = GetComponent<MonsterAI>();
        if (m_nview == null || !m_nview.IsValid()) return;
        if (m_monsterAI != null) m_monsterAI.m_onConsumedItem = OnConsumedItem;
        if (m_character != null) m_character.m_onDeath += OnDeath;
        m_nview.Register<bool>("SetSaddle", RPC_SetSaddle);
        if (m_saddle != null) m_saddle.gameObject.SetActive(HaveSaddle());
    }

    // The owner counts the taming time down while the creature is wild, fed and calm.
    void Update()
    {
        if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner() || m_character == null || m_character.IsDead()) return;
        if (IsTamed() || IsHungry() || (m_monsterAI != null && m_monsterAI.IsAlerted())) return;
        // The remaining time falls by every frame's delta; the game's Tameable lowers it in fixed
        // steps from a repeating timer instead.
        float left = GetRemainingTime() - Time.deltaTime;
        m_nview.GetZDO().Set(ZDOVars.s_tameTimeLeft, Mathf.Max(0f, left));
        if (left <= 0f) Tame();
    }

    public bool IsTamed() => m_character != null && m_character.IsTamed();

    // Hungry when never fed or when the last meal is longer ago than m_fedDuration.
    public bool IsHungry()
    {
        if (m_nview == null || !m_nview.IsValid() || ZNet.instance == null) return true;
        long last = m_nview.GetZDO().GetLong(ZDOVars.s_tameLastFeeding, 0L);
        return last <= 0L || (ZNet.instance.GetTime() - new DateTime(last)).TotalSeconds > m_fedDuration;
    }

    public float GetRemainingTime() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetFloat(ZDOVars.s_tameTimeLeft, m_tamingTime) : m_tamingTime;

    public int GetTameProgress() => m_tamingTime <= 0f ? 100 : Mathf.Clamp((int)((1f - GetRemainingTime() / m_tamingTime) * 100f), 0, 100);

    public void Tame()
    {
        if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner() || m_character == null || IsTamed()) return;
        m_character.SetTamed(true);
        m_nview.GetZDO().Set(ZDOVars.s_tameTimeLeft, 0f);
        m_tamedEffect?.Create(transform.position, transform.rotation);
        if (m_monsterAI != null) m_monsterAI.SetAlerted(false);
    }

    // A meal: it calms the creature and starts its fed time anew.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnConsumedItem(ItemDrop item)
    {
        if (m_nview == null || !m_nview.IsValid() || ZNet.instance == null) return;
        if (IsHungry()) m_sootheEffect?.Create(transform.position + Vector3.up, Quaternion.identity);
        m_nview.GetZDO().Set(ZDOVars.s_tameLastFeeding, ZNet.instance.GetTime().Ticks);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetHoverText()
    {
        if (m_nview == null || !m_nview.IsValid() || m_character == null) return "";
        string text = m_character.m_name;
        if (IsTamed())
        {
            text += " ( $hud_tame, " + (IsHungry() ? "$hud_tamehungry" : "$hud_tamehappy") + " )";
            text += "\n[<color=yellow><b>$KEY_Use</b></color>] " + (m_commandable ? "$hud_command / $hud_pet" : "$hud_pet");
        }
        else text += IsHungry() ? " ( $hud_wild, $hud_tamehungry )" : " ( $hud_tameing " + GetTameProgress() + "% )";
        return Localization.instance.Localize(text);
    }

    public string GetHoverName() => m_character != null ? m_character.GetHoverName() : "";

    // A tame creature is petted; a commandable one also starts or stops following the user.
    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        if (hold || user == null || m_nview == null || !m_nview.IsValid() || !IsTamed()) return false;
        if (alt && HaveSaddle()) return DropSaddle(user.transform.position);
        m_petEffect?.Create(transform.position, transform.rotation);
        if (m_commandable) Command(user);
        else user.Message(MessageHud.MessageType.Center, GetHoverName() + " $hud_tamelove");
        return true;
    }

    public void Command(Humanoid user)
    {
        if (m_monsterAI == null) return;
        bool follow = m_monsterAI.GetFollowTarget() != user.gameObject;
        m_monsterAI.SetFollowTarget(follow ? user.gameObject : null);
        user.Message(MessageHud.MessageType.Center, GetHoverName() + " " + (follow ? "$hud_tamefollow" : "$hud_tamestay"));
    }

    // The game's own use of an item: the vanilla saddle goes onto a tame creature that has none.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool UseItem(Humanoid user, ItemDrop.ItemData item)
    {
        if (m_nview == null || !m_nview.IsValid() || m_saddleItem == null || m_saddle == null || item == null) return false;
        if (item.m_shared.m_name != m_saddleItem.m_itemData.m_shared.m_name) return false;
        if (!IsTamed() || HaveSaddle())
        {
            user.Message(MessageHud.MessageType.Center, GetHoverName() + " $msg_cantuseon");
            return true;
        }
        user.GetInventory().RemoveItem(item, 1);
        m_nview.InvokeRPC(ZNetView.Everybody, "SetSaddle", true);
        return true;
    }

    public bool HaveSaddle() => m_saddle != null && m_nview != null && m_nview.IsValid() && m_nview.GetZDO().GetBool(ZDOVars.s_haveSaddleHash);

    public void RPC_SetSaddle(long sender, bool enabled)
    {
        if (m_nview == null || !m_nview.IsValid()) return;
        if (m_nview.IsOwner()) m_nview.GetZDO().Set(ZDOVars.s_haveSaddleHash, enabled);
        if (m_saddle != null) m_saddle.gameObject.SetActive(enabled);
    }

    // Takes the vanilla saddle off and drops its item at m_dropSaddleOffset, tossed toward the user.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool DropSaddle(Vector3 userPoint)
    {
        if (!HaveSaddle() || m_saddleItem == null) return false;
        m_nview.InvokeRPC(ZNetView.Everybody, "SetSaddle", false);
        Vector3 at = transform.TransformPoint(m_dropSaddleOffset);
        GameObject drop = Instantiate(m_saddleItem.gameObject, at, Quaternion.identity);
        Rigidbody body = drop.GetComponent<Rigidbody>();
        if (body != null)
        {
            Vector3 toward = userPoint - at;
            toward.y = 0f;
            body.AddForce((Vector3.up + (toward.sqrMagnitude > 0.01f ? toward.normalized : Vector3.zero)) * 3f, ForceMode.Impulse);
        }
        return true;
    }

    void OnDeath()
    {
        if (m_dropSaddleOnDeath && m_nview != null && m_nview.IsOwner()) DropSaddle(transform.position);
    }
}
