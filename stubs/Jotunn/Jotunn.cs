// Stand-in for Jotunn's root namespace: the library's GUID, its logger, and the Harmony hooks on the game's ObjectDB.Awake and ZNetScene.Awake through which the managers register what mods add.
using HarmonyLib;
using BepInEx.Logging;
using Jotunn.Managers;

namespace Jotunn
{
    public class Main
    {
        public const string ModGuid = "com.jotunn.jotunn";
        public const string ModName = "Jotunn";
    }

    /// <summary>Jotunn's log source; the stand-in's managers report through it.</summary>
    public static class Logger
    {
        static readonly ManualLogSource s_log = BepInEx.Logging.Logger.CreateLogSource(Main.ModName);
        public static void LogWarning(object data) => s_log.LogWarning(data);
        public static void LogError(object data) => s_log.LogError(data);
    }

    /// <summary>
    /// Patches the game once, the first time any manager is used: postfixes on ObjectDB.Awake and ZNetScene.Awake at
    /// Priority.First (before any mod's own postfixes) put the custom items, status effects and prefabs in.
    /// </summary>
    internal static class Hooks
    {
        static Harmony s_harmony;

        internal static void Ensure()
        {
            if (s_harmony != null) return;
            s_harmony = new Harmony(Main.ModGuid);
            s_harmony.PatchAll(typeof(Hooks).Assembly);
        }

        [HarmonyPatch(typeof(ObjectDB), nameof(ObjectDB.Awake))]
        static class RegisterInObjectDB
        {
            [HarmonyPriority(Priority.First)]
            static void Postfix(ObjectDB __instance) => ItemManager.Instance.Register(__instance);
        }

        [HarmonyPatch(typeof(ZNetScene), nameof(ZNetScene.Awake))]
        static class RegisterInZNetScene
        {
            [HarmonyPriority(Priority.First)]
            static void Postfix(ZNetScene __instance) => PrefabManager.Instance.Register(__instance);
        }
    }
}

namespace Jotunn.Extensions
{
    /// <summary>Placeholder: src/ imports this namespace but calls none of Jotunn's extension methods.</summary>
    public static class GameObjectExtensions { }
}

namespace Jotunn.Configs
{
    /// <summary>Tag read by a configuration manager; IsAdminOnly entries are synced from the server and only admins edit them.</summary>
    public sealed class ConfigurationManagerAttributes
    {
        public bool IsAdminOnly;
    }
}
