// Stand-in for the game's start-up (host-facing): Start makes the vanilla prefabs, the main menu and the English
// words; LoadMain loads the main scene with its managers and spawns the local player at the origin.
using UnityEngine;
using UnityEngine.SceneManagement;

public static class Boot
{
    static readonly string[,] s_words =
    {
        { "KEY_Use", "E" }, { "KEY_Attack", "Mouse 1" }, { "KEY_SecondaryAttack", "Mouse 2" }, { "KEY_Jump", "Space" },
        { "KEY_AltPlace", "Left Shift" }, { "KEY_AltKeys", "Left Ctrl" }, { "KEY_Block", "Mouse 3" },
        { "enemy_bjorn", "Bear" }, { "enemy_lox", "Lox" }, { "enemy_greydwarf", "Greydwarf" },
        { "piece_workbench", "Workbench" }, { "piece_forge", "Forge" }, { "piece_artisanstation", "Artisan table" },
        { "piece_blackforge", "Black forge" }, { "piece_chestwood", "Chest" }, { "piece_deposit_copper", "Copper deposit" },
        { "piece_use", "Use" }, { "piece_container_open", "Open" }, { "piece_container_empty", "Empty" },
        { "inventory_pickup", "Pick up" }, { "inventory_full", "Inventory is full" },
        { "item_quality", "Quality" }, { "item_crafter", "Crafted by" }, { "item_noteleport", "This item can't be teleported" },
        { "item_value", "Value" }, { "item_weight", "Weight" }, { "item_armor", "Armor" }, { "item_saddlelox", "Lox saddle" },
        { "msg_inuse", "Someone else is using this" }, { "msg_toohard", "This is too hard" },
        { "msg_stationneedroof", "This station needs a roof" }, { "msg_needfire", "This station needs a fire" },
        { "hud_pet", "Pet" }, { "hud_ride", "Ride" },
    };

    // The main menu: vanilla prefabs, words and FejdStartup. The host raises OnVanillaPrefabsAvailable after this.
    public static void Start()
    {
        Localization loc = Localization.instance;
        for (int i = 0; i < s_words.GetLength(0); i++) loc.AddWord(Localization.DefaultLanguage, s_words[i, 0], s_words[i, 1]);
        Vanilla.Build();
        if (FejdStartup.instance == null) new GameObject("FejdStartup").AddComponent<FejdStartup>();
    }

    // The main scene: network, item database, prefab registry, UI, camera, zones and the local player. Once only.
    public static void LoadMain()
    {
        if (ZNet.instance != null) return;
        SceneManager.LoadScene("main");
        if (WorldGenerator.instance == null) new WorldGenerator();
        new GameObject("ZNet").AddComponent<ZNet>();
        new GameObject("ObjectDB").AddComponent<ObjectDB>();
        new GameObject("ZNetScene").AddComponent<ZNetScene>();
        var hud = new GameObject("Hud");
        hud.AddComponent<MessageHud>();
        hud.AddComponent<Hud>();
        hud.AddComponent<InventoryGui>();
        var camera = new GameObject("GameCamera") { tag = "MainCamera" };
        camera.AddComponent<Camera>();
        camera.AddComponent<GameCamera>();
        new GameObject("ZoneSystem").AddComponent<ZoneSystem>();
        new GameObject("EnvMan").AddComponent<EnvMan>();
        if (Vanilla.Prefabs.TryGetValue("Player", out GameObject prefab))
        {
            Player player = Object.Instantiate(prefab, Vector3.zero, Quaternion.identity).GetComponent<Player>();
            if (Player.m_localPlayer == null) Player.m_localPlayer = player;
        }
        else Debug.LogError("Boot: no Player prefab");
    }
}
