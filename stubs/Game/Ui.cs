// Stand-in for the game's interfaces, effects, messages, localization, input and small utilities (Hoverable,
// Interactable, IDoodadController, IDestructible, EffectList, TimedDestruction, MessageHud, Localization, Hud, ZInput,
// Utils, StringExtensionMethods). Nothing is drawn: messages go to standard output.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using UnityEngine;

public interface Hoverable
{
    string GetHoverText();
}

public interface Interactable
{
    bool Interact(Humanoid user, bool hold, bool alt);
    bool UseItem(Humanoid user, ItemDrop.ItemData item);
}

public interface IDoodadController { }

public interface IDestructible
{
    void Damage(HitData hit);
}

// A list of effect prefabs spawned together (sparks, sounds, puffs).
[Serializable]
public class EffectList
{
    public EffectData[] m_effectPrefabs = new EffectData[0];

    // Each effect appears at the base point; none here is attached to the parent or scaled.
    public void Create(Vector3 basePos, Quaternion baseRot, Transform baseParent = null, float scale = 1f)
    {
        if (m_effectPrefabs == null) return;
        foreach (EffectData e in m_effectPrefabs)
            if (e != null && e.m_prefab != null) UnityEngine.Object.Instantiate(e.m_prefab, basePos, baseRot);
    }

    [Serializable]
    public class EffectData
    {
        public GameObject m_prefab;
    }
}

// Removes its object after a while (effects clean themselves up with it).
public class TimedDestruction : MonoBehaviour
{
    public float m_timeout = 1f;
    public float m_timer;

    void Update()
    {
        m_timer += Time.deltaTime;
        if (m_timer < m_timeout) return;
        m_timer = float.NegativeInfinity;
        ZNetView view = GetComponent<ZNetView>();
        if (view != null && view.IsValid()) view.Destroy();
        else Destroy(gameObject);
    }
}

// The on-screen messages; each one is written to standard output, and the last ones are kept in m_messages.
public class MessageHud : MonoBehaviour
{
    public enum MessageType { TopLeft = 1, Center = 2 }
    public const int KeepMessages = 100;
    public static MessageHud instance;
    public readonly List<string> m_messages = new List<string>();

    void Awake() => instance = this;
    void OnDestroy() { if (instance == this) instance = null; }

    // The last flags ask for a priority place and no sound; every message here is shown in turn, silently.
    public void ShowMessage(MessageType type, string text, int amount = 0, Sprite icon = null, bool priority = false, bool silent = false)
    {
        string line = "[" + type + "] " + Localization.instance.Localize(text ?? "") + (amount > 1 ? " x" + amount : "");
        m_messages.Add(line);
        if (m_messages.Count > KeepMessages) m_messages.RemoveAt(0);
        Console.WriteLine(line);
    }
}

// The game's words per language; Localize swaps every $word for the chosen language's text (English if it has
// none), and leaves unknown words as they are.
public class Localization
{
    public const string DefaultLanguage = "English";
    static Localization s_instance;
    static readonly Regex s_word = new Regex(@"\$([A-Za-z0-9_]+)");
    public static Localization instance => s_instance ?? (s_instance = new Localization());

    public readonly Dictionary<string, Dictionary<string, string>> m_languages = new Dictionary<string, Dictionary<string, string>>();
    public string m_language = DefaultLanguage;

    public void SetLanguage(string language) => m_language = string.IsNullOrEmpty(language) ? DefaultLanguage : language;

    public void AddWord(string language, string key, string value)
    {
        if (!m_languages.TryGetValue(language, out Dictionary<string, string> words)) m_languages[language] = words = new Dictionary<string, string>();
        words[key] = value;
    }

    public bool TryTranslate(string word, out string value)
    {
        value = null;
        return m_languages.TryGetValue(m_language, out Dictionary<string, string> words) && words.TryGetValue(word, out value)
            || m_languages.TryGetValue(DefaultLanguage, out words) && words.TryGetValue(word, out value);
    }

    public string Localize(string text)
    {
        if (string.IsNullOrEmpty(text)) return text ?? "";
        return s_word.Replace(text, m => TryTranslate(m.Groups[1].Value, out string v) ? v : m.Value);
    }
}

public class Hud : MonoBehaviour
{
    public static Hud instance;
    public bool m_userHidden;
    void Awake() => instance = this;
    void OnDestroy() { if (instance == this) instance = null; }
}

// The game's input settings: classic keyboard and mouse, no gamepad.
public static class ZInput
{
    public static bool IsNonClassicFunctionality() => false;
    public static bool IsGamepadActive() => false;
}

public static class Utils
{
    public static string m_saveDataPath;

    // The prefab a spawned object came from: its name without "(Clone)".
    public static string GetPrefabName(GameObject go) => GetPrefabName(go.name);

    public static string GetPrefabName(string name)
    {
        int cut = name.IndexOf("(Clone)", StringComparison.Ordinal);
        return (cut >= 0 ? name.Substring(0, cut) : name).Trim();
    }

    public static float DistanceXZ(Vector3 a, Vector3 b)
    {
        float dx = a.x - b.x, dz = a.z - b.z;
        return Mathf.Sqrt(dx * dx + dz * dz);
    }

    public static Camera GetMainCamera() => Camera.main;

    public static void SetSaveDataPath(string path) => m_saveDataPath = path;

    public static string GetSaveDataPath() =>
        m_saveDataPath ?? Path.Combine(Path.GetTempPath(), "BearRidingGame");
}

public static class StringExtensionMethods
{
    // The same number for the same text on every machine and run (32-bit FNV-1a).
    public static int GetStableHashCode(this string str)
    {
        if (str == null) return 0;
        unchecked
        {
            uint hash = 2166136261u;
            foreach (char c in str) { hash ^= c; hash *= 16777619u; }
            return (int)hash;
        }
    }
}
