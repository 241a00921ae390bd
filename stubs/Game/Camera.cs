// Stand-in for the game's GameCamera (follows the local player from behind along the look direction) and
// ZSyncAnimation (animator parameters set by name or hash, forwarded to the Animator in the children).
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class GameCamera : MonoBehaviour
{
    public static GameCamera instance;

    public float m_distance = 4f;
    public float m_smoothness = 0.1f;
    public bool m_cameraShakeEnabled = true;
    public float m_shakeIntensity;
    public bool m_shakeContinous;
    public Vector3 m_currentBaseOffset;
    public Vector3 m_offsetBaseVel;

    void Awake() => instance = this;
    void OnDestroy() { if (instance == this) instance = null; }

    // The camera sits m_distance behind the local player's (smoothed) base point and looks along the player's look
    // direction. Shaking only feeds the picture, so it just fades here.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void LateUpdate()
    {
        float dt = Time.deltaTime;
        if (!m_shakeContinous) m_shakeIntensity = Mathf.Max(0f, m_shakeIntensity - dt * 2f);
        m_shakeContinous = false;
        Player player = Player.m_localPlayer;
        if (player == null) return;
        Vector3 target = GetCameraBaseOffset(player);
        Vector3 was = m_currentBaseOffset;
        m_currentBaseOffset = Vector3.Lerp(was, target, 1f - Mathf.Exp(-dt / Mathf.Max(0.001f, m_smoothness)));
        m_offsetBaseVel = dt > 0f ? (m_currentBaseOffset - was) / dt : Vector3.zero;
        Vector3 dir = player.GetLookDir();
        Vector3 basePoint = player.transform.position + m_currentBaseOffset;
        transform.SetPositionAndRotation(basePoint - dir * m_distance, Quaternion.LookRotation(dir));
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public Vector3 GetCameraBaseOffset(Player player) => player.GetHeadPoint() - player.transform.position;

    // A shake within range of the camera; a continuous one holds while it is asked for each frame.
    public void AddShake(Vector3 point, float range, float strength, bool continous)
    {
        if (!m_cameraShakeEnabled || Vector3.Distance(point, transform.position) > range) return;
        m_shakeIntensity += strength;
        m_shakeContinous |= continous;
    }
}

public class ZSyncAnimation : MonoBehaviour
{
    public List<string> m_syncBools = new List<string>();
    public Animator m_animator;

    // Everyone is on this machine, so a value set here is what every client sees.
    void Awake() => m_animator = GetComponentInChildren<Animator>(true);

    public static int GetHash(string name) => Animator.StringToHash(name);

    public void SetBool(int hash, bool value) { if (m_animator != null) m_animator.SetBool(hash, value); }
    public void SetBool(string name, bool value) => SetBool(GetHash(name), value);
    public bool GetBool(int hash) => m_animator != null && m_animator.GetBool(hash);
    public bool GetBool(string name) => GetBool(GetHash(name));
    public void SetFloat(int hash, float value) { if (m_animator != null) m_animator.SetFloat(hash, value); }
    public void SetTrigger(string name) { if (m_animator != null) m_animator.SetTrigger(GetHash(name)); }
}
