// Stand-in for the game's world and session types (EnvMan, ZoneSystem, WorldGenerator, Heightmap, Raven, FejdStartup,
// ServerJoinData, PlayerProfile, FileHelpers, Game, World, SpawnSystem, LevelEffects). The world is flat meadow at
// height 0 with no terrain, weather or sky to rebuild; profiles and worlds are small text files in the save folder.
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

// Time of day and weather; there is no sky, so the settings are only kept.
public class EnvMan : MonoBehaviour
{
    public static EnvMan instance;
    public bool m_debugTimeOfDay;
    public float m_debugTime = 0.5f;
    public string m_debugEnv = "";
    void Awake() => instance = this;
    void OnDestroy() { if (instance == this) instance = null; }
}

// The loaded zones: everything is loaded, and the ground is flat at height 0.
public class ZoneSystem : MonoBehaviour
{
    public static ZoneSystem instance;
    public float m_waterLevel = -100f;
    void Awake() => instance = this;
    void OnDestroy() { if (instance == this) instance = null; }

    public float GetGroundHeight(Vector3 p) => 0f;
    public bool IsZoneLoaded(Vector3 point) => true;
}

// Every world is the same flat meadow, whatever its seed.
public class WorldGenerator
{
    public static WorldGenerator instance;
    public WorldGenerator() { instance = this; }
    public Heightmap.Biome GetBiome(Vector3 point) => Heightmap.Biome.Meadows;
    public float GetHeight(float wx, float wy) => 0f;
}

public class Heightmap : MonoBehaviour
{
    public enum Biome { Meadows }
}

// The tutorial raven; tutorials are only switched on or off.
public class Raven : MonoBehaviour
{
    public static bool m_tutorialsEnabled = true;
}

public static class FileHelpers
{
    public enum FileSource { Local, Legacy }
}

public class ServerJoinDataDedicated
{
    public string m_address;
    public ServerJoinDataDedicated(string address) { m_address = address; }
}

public class ServerJoinData
{
    public ServerJoinDataDedicated m_dedicated;
    public ServerJoinData(ServerJoinDataDedicated dedicated) { m_dedicated = dedicated; }
}

public class PlayerProfile
{
    public string m_filename;
    public string m_playerName = "Stranger";
    public bool m_firstSpawn = true;

    // Every file source is the one save folder here.
    public PlayerProfile(string filename, FileHelpers.FileSource fileSource) => m_filename = filename ?? "";

    public void SetName(string name) => m_playerName = name;
    public string GetPath() => Path.Combine(Utils.GetSaveDataPath(), "characters", m_filename + ".fch");

    public bool Save()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(GetPath()));
        File.WriteAllLines(GetPath(), new[] { m_playerName, m_firstSpawn.ToString() });
        return true;
    }
}

public class World
{
    public string m_name = "";
    public string m_seedName = "";
    public FileHelpers.FileSource m_fileSource = FileHelpers.FileSource.Local;

    public World(string name, string seed)
    {
        m_name = name;
        m_seedName = seed;
    }

    public string GetMetaPath() => Path.Combine(Utils.GetSaveDataPath(), "worlds", m_name + ".fwl");

    // Writes the world's name and seed; the terrain itself is not generated.
    public void SaveWorldFWLData(DateTime now)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(GetMetaPath()));
        File.WriteAllLines(GetMetaPath(), new[] { m_name, m_seedName, now.ToString("o") });
    }
}

public static class Game
{
    public static int m_worldLevel;

    // The player is always the one spawned by Boot.LoadMain; a profile is not loaded.
    public static void SetProfile(string filename, FileHelpers.FileSource fileSource) { }
}

// The main menu. It stays for the whole session; starting a world loads the main scene once.
public class FejdStartup : MonoBehaviour
{
    public static FejdStartup instance;
    public World m_world;
    public bool m_startingWorld;
    public ServerJoinData m_joinServer;

    void Awake() => instance = this;
    void OnDestroy() { if (instance == this) instance = null; }

    public void TransitionToMainScene()
    {
        if (UnityEngine.SceneManagement.SceneManager.GetActiveScene().name != "main") Boot.LoadMain();
    }

    public void SetServerToJoin(ServerJoinData server) => m_joinServer = server;

    // There is no network to join: the game goes on in the local world.
    public void JoinServer()
    {
        ZNet.SetServer(false, false, false, m_joinServer?.m_dedicated?.m_address ?? "", "", null);
        TransitionToMainScene();
    }
}

public class SpawnSystem : MonoBehaviour
{
    [Serializable]
    public class SpawnData
    {
        public string m_name = "";
        public bool m_enabled = true;
        public GameObject m_prefab;
        public Heightmap.Biome m_biome = Heightmap.Biome.Meadows;
        public int m_biomeArea = 3;
        public int m_maxSpawned = 1;
        public float m_spawnInterval = 4f;
        public float m_spawnChance = 100f;
        public int m_groupSizeMin = 1;
        public int m_groupSizeMax = 1;
        public bool m_spawnAtNight = true;
        public bool m_spawnAtDay = true;
        public int m_minLevel = 1;
        public int m_maxLevel = 1;
        public string m_requiredGlobalKey = "";
        public List<string> m_requiredEnvironments = new List<string>();
        public bool m_inForest = true;
        public bool m_outsideForest = true;
        public float m_minAltitude = -1000f;
        public float m_maxAltitude = 1000f;
        public bool m_huntPlayer;
    }
}

// The spawn tables of a world; nothing is spawned by them here.
public class SpawnSystemList : MonoBehaviour
{
    public List<SpawnSystem.SpawnData> m_spawners = new List<SpawnSystem.SpawnData>();
}

// How a creature looks at each star level; kept as data (level looks are not drawn).
public class LevelEffects : MonoBehaviour
{
    public List<LevelSetup> m_levelSetups = new List<LevelSetup>();

    [Serializable]
    public class LevelSetup
    {
        public float m_scale = 1f;
        public float m_hue;
        public float m_saturation;
        public float m_value;
        public GameObject m_enableObject;
    }
}
