// The start: boots the game with the plugin (Host), then plays one short session through it, printing what the
// player sees: a wild bear is fed and tamed, gets a saddle, is mounted and left again.
using System;
using System.Linq;
using BearRiding;
using BearRiding.Core;
using BearRiding.Gameplay;
using UnityEngine;
using Object = UnityEngine.Object;

public static class Program
{
    public static int Main(string[] args)
    {
        // "-gamedir <folder>" picks the game's folder (the .cfg lives in its BepInEx/config); every argument goes to the engine.
        int at = Array.IndexOf(args, "-gamedir");
        string gameDir = at >= 0 && at + 1 < args.Length ? args[at + 1] : null;
        if (Host.Start(Environment.GetCommandLineArgs(), gameDir) == null) return 2;

        // The plugin's own self-test (BEARRIDING_SELFTEST) drives the game itself and quits it when done.
        if (Object.FindObjectsByType<BearRiding.Dev.SelfTest>(FindObjectsSortMode.None).Length > 0)
        {
            while (!Engine.QuitRequested) Engine.Step();
            return 0;
        }
        return Session() ? 0 : 1;
    }

    /// <summary>One short ride; false as soon as a step does not happen.</summary>
    static bool Session()
    {
        Player player = Player.m_localPlayer;
        GameObject bear = Object.Instantiate(ZNetScene.instance.GetPrefab("Bjorn"), new Vector3(0f, 0f, 8f), Quaternion.Euler(0f, 180f, 0f));
        var tameable = bear.GetComponent<Tameable>();
        var gear = bear.GetComponent<BearGear>();
        Engine.Run(1f);
        Show("a wild bear", tameable.GetHoverText());

        // Honey thrown in front of it; a hungry bear walks over and eats it.
        Object.Instantiate(ObjectDB.instance.GetItemPrefab("Honey"), bear.transform.position + bear.transform.forward * 2.5f + Vector3.up, Quaternion.identity);
        if (!Step("the bear eats the honey", Host.RunUntil(() => !tameable.IsHungry(), 40f))) return false;
        Show("a fed bear", tameable.GetHoverText());

        // Taming takes its minutes; as the plugin's self-test does, the time left is cut to two seconds.
        bear.GetComponent<ZNetView>().GetZDO().Set(ZDOVars.s_tameTimeLeft, 2f);
        bear.GetComponent<BaseAI>().SetAlerted(false);
        if (!Step("the bear grows tame", Host.RunUntil(() => tameable.m_character.IsTamed(), 15f))) return false;
        Show("a tame bear", tameable.GetHoverText());

        // The player gets a saddle, looks at the bear and uses the saddle on it.
        ItemDrop.ItemData saddle = player.GetInventory().AddItem(Items.PrefabName(TackKind.Saddle), 1, 2, 0, player.GetPlayerID(), player.GetPlayerName());
        Host.Stand(player, bear.transform.position + bear.transform.forward * 3f, bear.transform.position);
        Engine.Run(0.2f);
        player.UseItem(player.GetInventory(), saddle, true);
        Engine.Run(0.5f);
        if (!Step("the bear wears the saddle", gear.Kind == TackKind.Saddle)) return false;
        Show("the saddled bear", tameable.GetHoverText());
        Show("its saddle", gear.Saddle.GetHoverText());

        // Mount from its left side, ride a moment, get off again.
        Host.Stand(player, bear.transform.position - bear.transform.right * 2.5f, bear.transform.position);
        Engine.Run(0.2f);
        gear.Saddle.Interact(player, false, false);
        if (!Step("the player rides the bear", Host.RunUntil(() => player.IsRiding(), 5f))) return false;
        Engine.Run(1f);
        gear.Saddle.Interact(player, false, false);
        if (!Step("the player gets off", Host.RunUntil(() => !player.IsRiding(), 5f))) return false;
        Show("the bear after the ride", tameable.GetHoverText());
        Console.WriteLine(Engine.QuitRequested ? "The game was quit." : "The session is over.");
        return true;
    }

    static void Show(string what, string hoverText) =>
        Console.WriteLine($"[Hover] {what}: " + string.Join(" | ", (hoverText ?? "").Split('\n').Where(l => l.Trim().Length > 0)));

    static bool Step(string what, bool happened)
    {
        Console.WriteLine((happened ? "[Ok]    " : "[Fail]  ") + what);
        return happened;
    }
}
