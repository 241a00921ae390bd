/*
 * Sets up the plugin once when BepInEx loads it. Awake first stores the instance, logger and
 * plugin folder in static properties, then hands off to the config, text, taming, roar, item and
 * recipe setup in a fixed order. It then applies every Harmony patch in this assembly, adds the
 * patches for the soft-dependency mods and may start a self-test. OnDestroy removes the patches
 * again.
 */
using System.IO;
using System.Reflection;
using BearRiding.Gameplay;
using BepInEx;
using HarmonyLib;
using Jotunn.Managers;
using Jotunn.Utils;

namespace BearRiding;

/// <summary>
///   Plugin entry point: binds the config, registers the texts, taming, roar, items and recipes,
///   and applies the Harmony patches. Better Riding and Wolf Riding are soft dependencies.
/// </summary>
[BepInPlugin(PluginGuid, PluginName, PluginVersion)]
[BepInDependency(Jotunn.Main.ModGuid, BepInDependency.DependencyFlags.HardDependency)]
[BepInDependency(BetterRidingGuid, BepInDependency.DependencyFlags.SoftDependency)]
[BepInDependency(WolfRidingGuid, BepInDependency.DependencyFlags.SoftDependency)]
[NetworkCompatibility(CompatibilityLevel.EveryoneMustHaveMod, VersionStrictness.Minor)]
public class BearRidingPlugin : BaseUnityPlugin
{
    public const string PluginGuid = "zap.bearriding";
    public const string PluginName = "Bear Riding";
    public const string PluginVersion = "1.0.1";
    public const string BetterRidingGuid = "Ygg.BetterRiding";
    public const string WolfRidingGuid = "zap.wolfriding";

    public static BearRidingPlugin Instance { get; private set; }
    public static string PluginDir { get; private set; }
    public static BepInEx.Logging.ManualLogSource Log { get; private set; }

    /// <summary>
    /// Before Awake has set PluginDir, the empty fallback makes this a relative path. For example,
    /// AssetPath("x.png") gives "Assets/x.png".
    /// </summary>
    public static string AssetPath(string fileName) => Path.Combine(PluginDir ?? "", "Assets", fileName);

    private Harmony _harmony;

    private void Awake()
    {
        // These statics are set before any of the Init calls below, so code they run can already
        // use Instance, Log and AssetPath.
        Instance = this;
        Log = Logger;
        PluginDir = Path.GetDirectoryName(Info.Location);

        Cfg.Bind(Config);
        Lang.Register();
        Taming.Init();
        Roar.Init();
        Items.Init();
        Recipes.Init();

        // The Harmony id is the plugin GUID. This is what lets UnpatchSelf in OnDestroy find and
        // remove exactly these patches.
        _harmony = new Harmony(PluginGuid);
        // PatchAll also finds nested patch classes, such as the icon and tooltip postfixes inside
        // Items.
        _harmony.PatchAll(typeof(BearRidingPlugin).Assembly);
        Gameplay.Patches.PatchSoftDependencies(_harmony);
        Dev.SelfTest.TryStart(gameObject);
    }

    private void OnDestroy()
    {
        // _harmony is still null if Awake threw before the Harmony instance was created, so the
        // null check keeps OnDestroy from throwing too.
        _harmony?.UnpatchSelf();
    }
}
