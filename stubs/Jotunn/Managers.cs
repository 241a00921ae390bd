// Stand-in for Jotunn.Managers: the prefab, item, localization, GUI, render and synchronization managers a mod registers its content through.
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using Jotunn.Entities;
using Jotunn.Utils;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Jotunn.Managers
{
    public class PrefabManager
    {
        static PrefabManager s_instance;
        public static PrefabManager Instance { get { Hooks.Ensure(); return s_instance ?? (s_instance = new PrefabManager()); } }

        /// <summary>Raised once the game's own prefabs exist (the host raises it through InvokeOnVanillaPrefabsAvailable).</summary>
        public static event Action OnVanillaPrefabsAvailable;

        readonly Dictionary<string, GameObject> m_prefabs = new Dictionary<string, GameObject>();
        GameObject m_container;

        /// <summary>Host-facing: the vanilla prefabs are there; every handler runs, one that throws is logged and the rest go on.</summary>
        public static void InvokeOnVanillaPrefabsAvailable()
        {
            Hooks.Ensure();
            foreach (Action handler in OnVanillaPrefabsAvailable?.GetInvocationList() ?? new Delegate[0])
            {
                try { handler(); }
                catch (Exception e) { Logger.LogError($"Exception in OnVanillaPrefabsAvailable handler {handler.Method.DeclaringType}.{handler.Method.Name}: {e}"); }
            }
        }

        /// <summary>A vanilla prefab by name, else one a mod added; null if there is none.</summary>
        public GameObject GetPrefab(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            if (Vanilla.Prefabs.TryGetValue(name, out GameObject vanilla) && vanilla != null) return vanilla;
            return m_prefabs.TryGetValue(name, out GameObject custom) && custom != null ? custom : null;
        }

        /// <summary>A copy of <paramref name="baseObject"/> named <paramref name="name"/>, kept out of the scene as a prefab (no Awake, no messages).</summary>
        public GameObject CreateClonedPrefab(string name, GameObject baseObject)
        {
            if (baseObject == null) { Logger.LogError($"Failed to clone prefab {name}: no base object."); return null; }
            if (m_container == null)
            {
                m_container = new GameObject("Jotunn_PrefabContainer");
                Object.DontDestroyOnLoad(m_container);
                Engine.MakePrefab(m_container);
            }
            // Cloned under the out-of-scene container, so the copy never wakes up, then taken out from under it.
            GameObject clone = Object.Instantiate(baseObject, m_container.transform);
            clone.name = name;
            Engine.MakePrefab(clone);
            clone.transform.SetParent(null, false);
            return clone;
        }

        public GameObject CreateClonedPrefab(string name, string baseName)
        {
            GameObject baseObject = GetPrefab(baseName);
            if (baseObject == null) { Logger.LogError($"Failed to clone prefab {name}: no prefab {baseName}."); return null; }
            return CreateClonedPrefab(name, baseObject);
        }

        /// <summary>Registers a prefab for ZNetScene: at once if the scene exists, else when it awakes. A second prefab of a name is refused.</summary>
        public void AddPrefab(GameObject prefab)
        {
            if (prefab == null) { Logger.LogWarning("AddPrefab: the prefab is null."); return; }
            if (m_prefabs.ContainsKey(prefab.name)) { Logger.LogWarning($"Prefab {prefab.name} already added."); return; }
            m_prefabs[prefab.name] = prefab;
            if (ZNetScene.instance != null) Register(ZNetScene.instance, prefab);
        }

        /// <summary>Puts every added prefab into the scene's registry (the ZNetScene.Awake hook).</summary>
        internal void Register(ZNetScene scene)
        {
            foreach (GameObject prefab in m_prefabs.Values) if (prefab != null) Register(scene, prefab);
        }

        static void Register(ZNetScene scene, GameObject prefab)
        {
            var list = prefab.GetComponent<ZNetView>() != null ? scene.m_prefabs : scene.m_nonNetViewPrefabs;
            if (!list.Contains(prefab)) list.Add(prefab);
            scene.m_namedPrefabs[prefab.name.GetStableHashCode()] = prefab;
        }
    }

    public class ItemManager
    {
        static ItemManager s_instance;
        public static ItemManager Instance { get { Hooks.Ensure(); return s_instance ?? (s_instance = new ItemManager()); } }

        public readonly List<CustomItem> Items = new List<CustomItem>();
        public readonly List<CustomStatusEffect> StatusEffects = new List<CustomStatusEffect>();

        /// <summary>Adds the item to ObjectDB (at once if it exists, else when it awakes) and its prefab to ZNetScene.</summary>
        public bool AddItem(CustomItem item)
        {
            if (item?.ItemPrefab == null || item.ItemDrop == null) { Logger.LogError("AddItem: the item has no prefab or no ItemDrop."); return false; }
            if (Items.Any(i => i.ItemPrefab != null && i.ItemPrefab.name == item.ItemPrefab.name))
            {
                Logger.LogWarning($"Item {item.ItemPrefab.name} already added.");
                return false;
            }
            Items.Add(item);
            PrefabManager.Instance.AddPrefab(item.ItemPrefab);
            if (ObjectDB.instance != null) Register(ObjectDB.instance);
            return true;
        }

        /// <summary>Adds the status effect to ObjectDB, at once if it exists, else when it awakes.</summary>
        public bool AddStatusEffect(CustomStatusEffect statusEffect)
        {
            if (statusEffect?.StatusEffect == null) { Logger.LogError("AddStatusEffect: no status effect."); return false; }
            if (StatusEffects.Contains(statusEffect)) return false;
            StatusEffects.Add(statusEffect);
            if (ObjectDB.instance != null) Register(ObjectDB.instance);
            return true;
        }

        /// <summary>Puts every added item and status effect into the item database (the ObjectDB.Awake hook).</summary>
        internal void Register(ObjectDB db)
        {
            foreach (CustomItem item in Items)
                if (item.ItemPrefab != null && !db.m_items.Contains(item.ItemPrefab)) db.m_items.Add(item.ItemPrefab);
            foreach (CustomStatusEffect se in StatusEffects)
                if (!db.m_StatusEffects.Contains(se.StatusEffect)) db.m_StatusEffects.Add(se.StatusEffect);
        }
    }

    public class LocalizationManager
    {
        static LocalizationManager s_instance;
        public static LocalizationManager Instance => s_instance ?? (s_instance = new LocalizationManager());

        readonly CustomLocalization m_localization = new CustomLocalization();

        /// <summary>The mods' localization; its translations go straight into the game's Localization.</summary>
        public CustomLocalization GetLocalization() => m_localization;
    }

    public static class GUIManager
    {
        /// <summary>True when the game was started without graphics (-batchmode or -nographics on the command line).</summary>
        public static bool IsHeadless() =>
            (Engine.CommandLine ?? new string[0]).Any(a => string.Equals(a, "-batchmode", StringComparison.OrdinalIgnoreCase)
                                                        || string.Equals(a, "-nographics", StringComparison.OrdinalIgnoreCase));
    }

    public class RenderManager
    {
        static RenderManager s_instance;
        public static RenderManager Instance => s_instance ?? (s_instance = new RenderManager());

        /// <summary>A sprite of the requested size. The renderer is not rebuilt, so its texture stays blank.</summary>
        public Sprite Render(RenderRequest request)
        {
            if (request?.Target == null) throw new ArgumentException("RenderRequest needs a target.");
            var texture = new Texture2D(request.Width, request.Height, TextureFormat.RGBA32, false);
            return Sprite.Create(texture, new Rect(0, 0, request.Width, request.Height), new Vector2(0.5f, 0.5f));
        }

        public class RenderRequest
        {
            public GameObject Target { get; }
            public Quaternion Rotation { get; set; } = Quaternion.identity;
            public int Width { get; set; } = 128;
            public int Height { get; set; } = 128;
            public float ParticleSimulationTime { get; set; } = 5f;
            public bool UseCache { get; set; }

            public RenderRequest(GameObject target) { Target = target; }
        }
    }

    public class SynchronizationManager
    {
        static SynchronizationManager s_instance;
        public static SynchronizationManager Instance => s_instance ?? (s_instance = new SynchronizationManager());

        /// <summary>Raised after the server's admin-only settings were applied here.</summary>
        public static event EventHandler<ConfigurationSynchronizationEventArgs> OnConfigurationSynchronized;

        /// <summary>
        /// Host-facing: the server's values arrive. Each setting takes its value (raising its SettingChanged) without the
        /// local file being written, then OnConfigurationSynchronized is raised.
        /// </summary>
        public void ApplyFromServer(ConfigFile file, IDictionary<ConfigDefinition, string> values)
        {
            bool save = file.SaveOnConfigSet;
            file.SaveOnConfigSet = false;
            try
            {
                foreach (var kv in values)
                    if (file.ContainsKey(kv.Key)) file[kv.Key].SetSerializedValue(kv.Value);
            }
            finally { file.SaveOnConfigSet = save; }
            OnConfigurationSynchronized?.Invoke(this, new ConfigurationSynchronizationEventArgs());
        }
    }
}
