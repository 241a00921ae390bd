// The example host: does BepInEx's part (a game folder with BepInEx's config and plugin folders, the plugin loaded
// from its DLL onto a manager GameObject) and the game's part (boot, vanilla prefabs, the main scene) on the stand-ins.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Logging;
using Jotunn.Managers;
using UnityEngine;
using Object = UnityEngine.Object;

public static class Host
{
    /// <summary>The game's root folder: BepInEx/config holds the plugins' .cfg files.</summary>
    public static string GameDir { get; private set; }
    /// <summary>The folder BearRiding.dll and its Assets/ are loaded from (the build output).</summary>
    public static string PluginDir { get; private set; }
    public static BaseUnityPlugin Plugin { get; private set; }
    /// <summary>Every error and warning logged since the start, by the plugin (BepInEx) or the engine (Debug, exceptions).</summary>
    public static readonly List<string> Problems = new List<string>();

    /// <summary>
    /// Starts the game with the plugin: the main menu, the plugin loaded as BepInEx loads it, the vanilla prefabs
    /// announced, the main scene with the local player, and a few frames.
    /// </summary>
    public static BaseUnityPlugin Start(string[] args, string gameDir = null)
    {
        if (Plugin != null) throw new InvalidOperationException("The game is already running.");
        Engine.CommandLine = args ?? new string[0];
        GameDir = Path.GetFullPath(gameDir ?? Path.Combine(Path.GetTempPath(), "BearRiding", "game"));
        Paths.SetGameRoot(GameDir);
        // The plugin folder is the build output, which holds BearRiding.dll and its Assets/.
        PluginDir = AppContext.BaseDirectory;
        Paths.PluginPath = PluginDir;
        Logger.Listeners.Add(new ProblemListener());
        Application.logMessageReceived += (text, stack, type) =>
        {
            if (type != LogType.Log) Problems.Add($"[{type}] {text}");
        };

        Boot.Start();
        // Jotunn is a plugin too: the one this plugin depends on.
        Chainloader.PluginInfos[Jotunn.Main.ModGuid] = new PluginInfo
        {
            Metadata = new BepInPlugin(Jotunn.Main.ModGuid, Jotunn.Main.ModName, "2.0.0"),
            Location = typeof(PrefabManager).Assembly.Location,
        };
        Plugin = LoadPlugin(Path.Combine(PluginDir, "BearRiding.dll"));
        PrefabManager.InvokeOnVanillaPrefabsAvailable();
        Boot.LoadMain();
        Engine.Run(0.5f);
        return Plugin;
    }

    /// <summary>Loads a plugin DLL as BepInEx's chainloader does; null (and an error) if it has no plugin or lacks a hard dependency.</summary>
    public static BaseUnityPlugin LoadPlugin(string dll)
    {
        Assembly assembly = Assembly.LoadFrom(dll);
        Type type = assembly.GetTypes().FirstOrDefault(t => !t.IsAbstract && typeof(BaseUnityPlugin).IsAssignableFrom(t) && BepInPlugin.FromType(t) != null);
        if (type == null) { Console.Error.WriteLine($"No plugin in {dll}"); return null; }
        BepInPlugin metadata = BepInPlugin.FromType(type);
        var dependencies = type.GetCustomAttributes<BepInDependency>().ToArray();
        var missing = dependencies.Where(d => (d.Flags & BepInDependency.DependencyFlags.HardDependency) != 0 && !Chainloader.PluginInfos.ContainsKey(d.DependencyGUID)).ToArray();
        if (missing.Length > 0)
        {
            Console.Error.WriteLine($"Could not load [{metadata.Name} {metadata.Version}]: it needs {string.Join(", ", missing.Select(d => d.DependencyGUID))}");
            return null;
        }
        var info = new PluginInfo { Metadata = metadata, Location = dll, TypeName = type.FullName, Dependencies = dependencies };
        Chainloader.PluginInfos[metadata.GUID] = info;
        Console.WriteLine($"[Info   :   BepInEx] Loading [{metadata.Name} {metadata.Version}]");
        var manager = new GameObject("BepInEx_Manager");
        Object.DontDestroyOnLoad(manager);
        info.Instance = (BaseUnityPlugin)manager.AddComponent(type);
        return info.Instance;
    }

    /// <summary>Runs frames until <paramref name="done"/> holds or the time is up (or the game quits); true if it holds.</summary>
    public static bool RunUntil(Func<bool> done, float seconds)
    {
        float until = Time.time + seconds;
        while (!done() && Time.time < until && !Engine.QuitRequested) Engine.Step();
        return done();
    }

    /// <summary>Stands the player at a point, looking at another (as the player would turn to it).</summary>
    public static void Stand(Player player, Vector3 at, Vector3 lookAt)
    {
        Vector3 dir = lookAt - at;
        dir.y = 0f;
        player.transform.position = at;
        player.transform.rotation = Quaternion.LookRotation(dir.normalized);
        player.SetLookDir(dir.normalized);
    }

    sealed class ProblemListener : ILogListener
    {
        public void LogEvent(object sender, LogEventArgs e)
        {
            if ((e.Level & (LogLevel.Fatal | LogLevel.Error | LogLevel.Warning)) != 0) Problems.Add(e.ToString());
        }
    }
}
