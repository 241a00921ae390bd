// Stand-in for the game's Player (the crafting half is in PlayerCrafting.cs): the local player's controls, look,
// hover and interaction, riding through a doodad controller (a Sadle) and sitting on an attach point.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class Player : Humanoid
{
    public static Player m_localPlayer;
    static readonly List<Player> s_players = new List<Player>();
    static long s_nextPlayerID = 0x5EA0_0000_0001L;

    public EffectList m_skillLevelupEffects = new EffectList();
    public float m_maxInteractDistance = 5f;
    public float m_lookPitch;
    public Transform m_head;

    public long m_playerID;
    public string m_playerName = "Player";
    public bool m_godMode;
    public bool m_teleporting;
    public GameObject m_hovering;
    public IDoodadController m_doodadController;
    public bool m_attached;
    public Transform m_attachPoint;
    public string m_attachAnimation = "";
    public Vector3 m_detachOffset;

    public override void Awake()
    {
        base.Awake();
        s_players.Add(this);
        m_playerID = s_nextPlayerID++;
        if (m_localPlayer == null) m_localPlayer = this;
        m_head = m_animator != null ? m_animator.GetBoneTransform(HumanBodyBones.Head) : null;
    }

    public override void OnDestroy()
    {
        base.OnDestroy();
        s_players.Remove(this);
        if (m_localPlayer == this) m_localPlayer = null;
    }

    public override void Update()
    {
        base.Update();
        if (m_attached && m_attachPoint == null) AttachStop();
        if (m_doodadController != null && (m_doodadController as Object) == null) m_doodadController = null;
        if (this != m_localPlayer) return;
        FindHoverObject(out m_hovering, out _);
        UpdateEyeRotation();
    }

    public override void FixedUpdate()
    {
        base.FixedUpdate();
        UpdateAttach();
    }

    public void LateUpdate() => UpdateAttach();

    public static List<Player> GetAllPlayers() => s_players;

    public override bool IsPlayer() => true;
    public override bool InGodMode() => m_godMode;
    public void SetGodMode(bool godMode) => m_godMode = godMode;
    public long GetPlayerID() => m_playerID;
    public string GetPlayerName() => m_playerName;
    public bool TakeInput() => !InventoryGui.IsVisible();

    public override void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null)
    {
        if (this == m_localPlayer && MessageHud.instance != null) MessageHud.instance.ShowMessage(type, msg, amount, icon, false, false);
    }

    // ---- controls ----

    // The input of one step: movement relative to the look direction, run, jump and attacks; while a doodad (a saddle)
    // is controlled it gets the movement instead, and the rider still swings from the seat.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetControls(Vector3 movedir, bool attack, bool attackHold, bool secondaryAttack, bool secondaryAttackHold,
        bool block, bool blockHold, bool jump, bool crouch, bool run, bool autoRun, bool dodge)
    {
        if (IsDead()) return;
        if (GetDoodadController() is Sadle sadle)
        {
            sadle.ApplyControlls(movedir, GetLookDir(), run, autoRun, block);
            SetMoveDir(Vector3.zero);
        }
        else if (IsAttached()) { SetMoveDir(Vector3.zero); return; }
        else
        {
            SetMoveDir(m_lookYaw * Vector3.ClampMagnitude(new Vector3(movedir.x, 0f, movedir.z), 1f));
            SetRun(run);
            if (jump) Jump();
        }
        if (attack) StartAttack(null, false);
        else if (secondaryAttack) StartAttack(null, true);
    }

    public override Vector3 GetLookDir() => m_lookYaw * Quaternion.Euler(m_lookPitch, 0f, 0f) * Vector3.forward;

    public Vector3 GetHeadPoint() => m_head != null ? m_head.position : transform.position + Vector3.up * 1.7f;

    public void UpdateEyeRotation()
    {
        if (m_eye != null) m_eye.rotation = m_lookYaw * Quaternion.Euler(m_lookPitch, 0f, 0f);
    }

    // ---- riding and sitting ----

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void StartDoodadControl(IDoodadController shipControl) => m_doodadController = shipControl;

    // Lets go of the controlled doodad (the saddle hears of it) and gets off its seat.
    public void StopDoodadControl()
    {
        IDoodadController controller = m_doodadController;
        m_doodadController = null;
        if (controller is Sadle sadle && sadle != null) sadle.OnUseStop(this);
        if (m_attached) AttachStop();
    }

    public IDoodadController GetDoodadController() => (m_doodadController as Object) != null ? m_doodadController : null;

    public bool IsRiding() => GetDoodadController() is Sadle;

    public void AttachStart(Transform attachPoint, GameObject colliderRoot, bool hideWeapons, bool isBed, bool onShip,
        string attachAnimation, Vector3 detachOffset, Transform cameraRot = null)
    {
        if (attachPoint == null) return;
        if (m_attached) AttachStop();
        m_attached = true;
        m_attachPoint = attachPoint;
        m_attachAnimation = attachAnimation ?? "";
        m_detachOffset = detachOffset;
        SetMoveDir(Vector3.zero);
        if (!string.IsNullOrEmpty(m_attachAnimation)) m_zanim?.SetBool(m_attachAnimation, true);
        if (m_body != null) { m_body.linearVelocity = Vector3.zero; m_body.isKinematic = true; }
        UpdateAttach();
    }

    // Off the seat: the player stands at the attach point moved by the detach offset, and falls from there.
    public void AttachStop()
    {
        if (!m_attached) return;
        m_attached = false;
        if (!string.IsNullOrEmpty(m_attachAnimation)) m_zanim?.SetBool(m_attachAnimation, false);
        Vector3 at = m_attachPoint != null ? m_attachPoint.position : transform.position;
        transform.SetPositionAndRotation(at + transform.rotation * m_detachOffset, m_lookYaw);
        m_attachPoint = null;
        if (m_body != null) { m_body.isKinematic = false; m_body.linearVelocity = Vector3.zero; }
    }

    public override bool IsAttached() => m_attached;
    public Transform GetAttachPoint() => m_attachPoint;

    public void UpdateAttach()
    {
        if (!m_attached || m_attachPoint == null) return;
        transform.SetPositionAndRotation(m_attachPoint.position, m_attachPoint.rotation);
        if (m_body != null) m_body.linearVelocity = Vector3.zero;
    }

    // ---- hover and interaction ----

    // The nearest collider along the camera's view (or the eye's look when there is no camera), within reach of the
    // player, gives the hovered object: the nearest of its parents that can be hovered or used.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void FindHoverObject(out GameObject hover, out Character hoverCreature)
    {
        hover = null;
        hoverCreature = null;
        Ray ray = GameCamera.instance != null
            ? new Ray(GameCamera.instance.transform.position, GameCamera.instance.transform.forward)
            : new Ray(m_eye != null ? m_eye.position : GetHeadPoint(), GetLookDir());
        foreach (RaycastHit hit in Physics.RaycastAll(ray, 50f).OrderBy(h => h.distance))
        {
            if (hit.collider.transform.IsChildOf(transform)) continue;
            if (Vector3.Distance(GetHeadPoint(), hit.point) > m_maxInteractDistance) break;
            hover = hit.collider.gameObject;
            for (Transform t = hit.collider.transform; t != null; t = t.parent)
                if (t.GetComponent<Hoverable>() != null || t.GetComponent<Interactable>() != null) { hover = t.gameObject; break; }
            hoverCreature = hover.GetComponentInParent<Character>();
            break;
        }
    }

    public GameObject GetHoverObject() => m_hovering;

    // Uses (E) the object: the first Interactable among it and its parents.
    public bool Interact(GameObject go, bool hold, bool alt)
    {
        if (go == null || IsDead()) return false;
        Interactable interactable = go.GetComponentInParent<Interactable>();
        return interactable != null && interactable.Interact(this, hold, alt);
    }

    // Uses an item from the inventory on the hovered object.
    public void UseItem(Inventory inventory, ItemDrop.ItemData item, bool fromInventoryGui)
    {
        if (item == null || m_hovering == null) return;
        Interactable interactable = m_hovering.GetComponentInParent<Interactable>();
        if (interactable != null && interactable.UseItem(this, item)) return;
        Message(MessageHud.MessageType.Center, "$msg_cantuseon");
    }

    // ---- teleport ----

    public bool IsTeleporting() => m_teleporting;

    // The world is always there, so the player arrives at once.
    public bool TeleportTo(Vector3 pos, Quaternion rot, bool distantTeleport)
    {
        if (m_attached) AttachStop();
        transform.SetPositionAndRotation(pos, rot);
        SetLookDir(rot * Vector3.forward);
        if (m_body != null) m_body.linearVelocity = Vector3.zero;
        m_teleporting = false;
        return true;
    }
}

// The player's input component. Input is handed to the player through Player.SetControls; this holds only the
// enabled flag that switches live input off.
public class PlayerController : MonoBehaviour { }
