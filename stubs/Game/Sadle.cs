// Stand-in for the game's Sadle: the seat on a tame mount. A player asks the owner for control, sits on the attach
// point and steers; the owner moves the mount from the last controls and keeps its stamina on the ZDO.
using System.Runtime.CompilerServices;
using UnityEngine;

public class Sadle : MonoBehaviour, IDoodadController, Interactable, Hoverable
{
    public enum Speed { Stop, Walk, Run, Turn }

    public string m_hoverText = "";
    public float m_maxUseRange = 10f;
    public Transform m_attachPoint;
    public Vector3 m_detachOffset = new Vector3(0f, 0.5f, 0f);
    public string m_attachAnimation = "attach_chair";
    public float m_maxStamina = 100f;
    public float m_runStaminaDrain = 10f;
    public float m_swimStaminaDrain = 10f;
    public float m_staminaRegen = 10f;
    public float m_staminaRegenHungry = 10f;
    public EffectList m_drownEffects = new EffectList();
    public Sprite m_mountIcon;
    public float m_hoverOffset;

    public Character m_character;
    public ZNetView m_nview;
    public Tameable m_tambable;
    public bool m_haveValidUser;
    public Speed m_speed = Speed.Stop;
    public Vector3 m_controlDir;
    public float m_rideSkill;

    public void Awake()
    {
        m_character = GetComponentInParent<Character>();
        m_nview = m_character != null ? m_character.GetComponent<ZNetView>() : GetComponentInParent<ZNetView>();
        m_tambable = GetComponentInParent<Tameable>();
        if (m_nview == null || m_nview.GetZDO() == null) return;
        m_nview.Register<long>("RequestControl", RPC_RequestControl);
        m_nview.Register<long>("ReleaseControl", RPC_ReleaseControl);
        m_nview.Register<bool>("RequestRespons", RPC_RequestRespons);
        m_nview.Register<Vector3, int, float>("Controls", RPC_Controls);
    }

    void Update() => CalculateHaveValidUser();

    public long GetUser() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetLong(ZDOVars.s_user, 0L) : 0L;
    Vector3 AttachPosition() => m_attachPoint != null ? m_attachPoint.position : transform.position;

    public bool HaveValidUser() => m_haveValidUser;

    // The user on the ZDO is valid while it is a live player within reach of the seat.
    public void CalculateHaveValidUser()
    {
        m_haveValidUser = false;
        long user = GetUser();
        if (user == 0L) return;
        foreach (Player p in Player.GetAllPlayers())
            if (p != null && p.GetPlayerID() == user && !p.IsDead() && Vector3.Distance(p.transform.position, AttachPosition()) < m_maxUseRange)
            {
                m_haveValidUser = true;
                return;
            }
    }

    public bool InUseDistance(Humanoid human) => human != null && Vector3.Distance(human.transform.position, AttachPosition()) < m_maxUseRange;

    // ---- using the seat ----

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Interact(Humanoid character, bool repeat, bool alt)
    {
        if (repeat || m_nview == null || !m_nview.IsValid()) return false;
        var player = character as Player;
        if (player == null || !InUseDistance(character)) return false;
        if (player.GetDoodadController() as Sadle == this)
        {
            player.StopDoodadControl();
            return true;
        }
        m_nview.InvokeRPC("RequestControl", player.GetPlayerID());
        return true;
    }

    // A saddle takes no items.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetHoverText()
    {
        if (Player.m_localPlayer == null || !InUseDistance(Player.m_localPlayer))
            return Localization.instance.Localize("<color=#888888>$piece_toofar</color>");
        return Localization.instance.Localize(m_hoverText + "\n[<color=yellow><b>$KEY_Use</b></color>] $hud_ride");
    }

    // The owner hands the seat to the asking player when nobody (or that player) sits on it.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_RequestControl(long sender, long playerID)
    {
        if (m_nview == null || !m_nview.IsOwner()) return;
        CalculateHaveValidUser();
        if (!HaveValidUser() || GetUser() == playerID)
        {
            m_nview.GetZDO().Set(ZDOVars.s_user, playerID);
            m_speed = Speed.Stop;
            m_controlDir = m_character != null ? m_character.transform.forward : transform.forward;
            m_nview.InvokeRPC(sender, "RequestRespons", true);
        }
        else m_nview.InvokeRPC(sender, "RequestRespons", false);
    }

    public void RPC_ReleaseControl(long sender, long playerID)
    {
        if (m_nview == null || !m_nview.IsOwner() || GetUser() != playerID) return;
        m_nview.GetZDO().Set(ZDOVars.s_user, 0L);
        m_speed = Speed.Stop;
        m_haveValidUser = false;
    }

    // On the asking client: sit down and take the reins, or hear that someone else rides.
    public void RPC_RequestRespons(long sender, bool granted)
    {
        Player player = Player.m_localPlayer;
        if (player == null) return;
        if (!granted)
        {
            player.Message(MessageHud.MessageType.Center, "$msg_inuse");
            return;
        }
        if (m_attachPoint != null)
            player.AttachStart(m_attachPoint, m_character != null ? m_character.gameObject : null, false, false, false, m_attachAnimation, m_detachOffset, null);
        player.StartDoodadControl(this);
    }

    public void OnUseStop(Player player)
    {
        if (player == null) return;
        if (m_nview != null && m_nview.IsValid()) m_nview.InvokeRPC("ReleaseControl", player.GetPlayerID());
        if (m_attachPoint != null && player.GetAttachPoint() == m_attachPoint) player.AttachStop();
    }

    // ---- steering ----

    // From the rider's input: forward (or autorun) walks, with run runs, back pulls up; the direction is the input
    // turned by the rider's view.
    public void ApplyControlls(Vector3 moveDir, Vector3 lookDir, bool run, bool autoRun, bool block)
    {
        if (m_nview == null || !m_nview.IsValid()) return;
        Vector3 look = new Vector3(lookDir.x, 0f, lookDir.z);
        if (look.sqrMagnitude < 1e-4f) look = m_character != null ? m_character.transform.forward : transform.forward;
        look.y = 0f;
        look.Normalize();
        Vector3 move = new Vector3(moveDir.x, 0f, moveDir.z);
        if (move.sqrMagnitude < 0.01f && autoRun) move = Vector3.forward;
        Speed speed;
        Vector3 dir = look;
        if (move.z < -0.5f) speed = Speed.Stop;
        else if (move.sqrMagnitude > 0.01f)
        {
            speed = run ? Speed.Run : Speed.Walk;
            dir = (Quaternion.LookRotation(look) * move).normalized;
        }
        else speed = block ? Speed.Turn : Speed.Stop;
        m_nview.InvokeRPC("Controls", dir, (int)speed, m_rideSkill);
    }

    public void RPC_Controls(long sender, Vector3 rideDir, int rideSpeed, float skill)
    {
        if (m_nview == null || !m_nview.IsOwner()) return;
        m_controlDir = rideDir;
        m_speed = (Speed)rideSpeed;
        m_rideSkill = skill;
    }

    // On the owner each physics step while ridden: spend stamina running, regain it otherwise, and steer the mount;
    // true when the rider steered it (a rider asking to stop leaves the step to the mount's own AI).
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool UpdateRiding(float dt)
    {
        if (!isActiveAndEnabled || m_character == null || m_nview == null || !m_nview.IsOwner() || !HaveValidUser()) return false;
        Vector3 dir = new Vector3(m_controlDir.x, 0f, m_controlDir.z);
        bool moving = (m_speed == Speed.Walk || m_speed == Speed.Run) && dir.sqrMagnitude > 1e-4f;
        bool running = moving && m_speed == Speed.Run && GetStamina() > 0f;
        if (running) UseStamina(m_runStaminaDrain * dt);
        else if (GetStamina() < GetMaxStamina())
        {
            bool hungry = m_tambable != null && m_tambable.IsHungry();
            SetStamina(GetStamina() + (hungry ? m_staminaRegenHungry : m_staminaRegen) * dt);
        }
        if (m_speed == Speed.Stop) return false;
        if (dir.sqrMagnitude > 1e-4f) m_character.SetLookDir(dir.normalized, 0f);
        m_character.SetMoveDir(moving ? dir.normalized : Vector3.zero);
        m_character.SetRun(running);
        m_character.SetWalk(moving && !running);
        return true;
    }

    // ---- mount stamina (on the ZDO, full when never used) ----

    public float GetMaxStamina() => m_maxStamina;

    public float GetStamina() => m_nview != null && m_nview.IsValid()
        ? Mathf.Min(m_nview.GetZDO().GetFloat(ZDOVars.s_stamina, GetMaxStamina()), GetMaxStamina()) : GetMaxStamina();

    public void SetStamina(float stamina)
    {
        if (m_nview != null && m_nview.IsValid()) m_nview.GetZDO().Set(ZDOVars.s_stamina, Mathf.Clamp(stamina, 0f, GetMaxStamina()));
    }

    public void UseStamina(float amount) => SetStamina(GetStamina() - amount);
}
