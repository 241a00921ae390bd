/*
 * Three scripted in-game checks for tame bears run here as coroutines: saddlebags and harness
 * bags, breeding and cubs, and a Bearborn's levels and sleep. Each scene first awaits
 * Scene(player), then spawns bears with TameBear. It paces itself with real-time waits and
 * frame-by-frame polls, acts through game calls and, where no public entry exists, through
 * reflection. It passes each result to Check, adds notes to _report and ends with Flush. Config
 * values changed mid-scene are set back before the scene ends.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using BearRiding.Core;
using BearRiding.Gameplay;
using HarmonyLib;
using UnityEngine;

namespace BearRiding.Dev;

public partial class SelfTest : MonoBehaviour
{
    /// <summary>
    /// Runs the saddlebag flow in order: hover, open, save, refused removal while full, death
    /// drops, then a second bear whose harness bags must block mounting and removal while open.
    /// </summary>
    private IEnumerator BagsScene()
    {
        var player = Player.m_localPlayer;
        yield return StartCoroutine(Scene(player));

        var gear = TameBear(_spot, 0f, false, "Bjorn");
        // NearBear reads this variable when it is called, not when it is declared, so its value is
        // the one set at the bear's death.
        Vector3 at = default;
        // These are local functions rather than stored vectors, so AimAt gets a fresh point on
        // each call even if the bear moves or turns. The shoulder is 0.9 m ahead of the bear's
        // origin and 1.3 m up.
        Vector3 BagPoint() => gear.Bags.transform.position;
        Vector3 ShoulderPoint() => gear.transform.position + gear.transform.forward * 0.9f + Vector3.up * 1.3f;
        // A 6 m radius around the death point separates the bear's drops from anything else in the
        // scene.
        bool NearBear(ItemDrop d) => Vector3.Distance(d.transform.position, at) < 6f;

        // WaitForSecondsRealtime counts unscaled time, so these pauses do not depend on the game's
        // time scale.
        yield return new WaitForSecondsRealtime(1f);
        // Quality 2 is what the 4×3 slot check and the quality check on the dropped bags both
        // expect.
        gear.TryEquip(player, GiveTack(player, TackKind.Saddlebags, 2));
        yield return new WaitForSecondsRealtime(1f);

        var bags = gear.Bags.GetInventory();
        Check(bags.GetWidth() == 4 && bags.GetHeight() == 3,
              $"bags q2 have 4×3 slots = {bags.GetWidth()}×{bags.GetHeight()}");

        // pointing at the bag hovers the bags, not the bear
        Stand(player, BagPoint() + gear.transform.right * -2.6f);
        // The yaw is read before aiming, so the message can report how far the bear turned while
        // the player aimed.
        float yaw = gear.transform.eulerAngles.y;
        yield return StartCoroutine(AimAt(player, BagPoint));
        var hover = player.GetHoverObject();
        Check(hover != null && hover.GetComponent<TackPart>() != null,
              $"pointing at the bag hovers the bags (hover = {(hover != null ? hover.name : "none")}, bear turned {Mathf.DeltaAngle(yaw, gear.transform.eulerAngles.y):0}°)");
        if (hover != null)
            _report.Add("bag hover: " + Flat(hover.GetComponentInParent<Hoverable>()?.GetHoverText()));
        {
            // These lines only log diagnostics: where the camera ray passes relative to the bag,
            // and what each box returns from Hit for that ray.
            var cam = GameCamera.instance.transform;
            var ray = new Ray(cam.position, cam.forward);
            var aim = BagPoint();
            // Ray normalizes its direction, so the cross product's length is the point's distance
            // from the ray. For example, an aim point 3 m ahead and 0.1 m to the side gives 0.100.
            float miss = Vector3.Cross(ray.direction, aim - ray.origin).magnitude;
            _report.Add($"bag aim: cam {cam.position} → bag {aim}, ray misses the aim point by {miss:0.000} m, player→cam {Vector3.Distance(player.transform.position, cam.position):0.00} m, boxes {gear.Boxes.Count}: "
                        + string.Join(", ", gear.Boxes.Select(x => $"{x.Target.name}@{x.Frame.name} {x.Hit(ray):0.00}")));
        }
        yield return StartCoroutine(Shot("b_hover_bags"));

        // pointing at the shoulder hovers the bear
        yield return StartCoroutine(AimAt(player, ShoulderPoint));
        hover = player.GetHoverObject();
        Check(hover != null && hover.GetComponent<Tameable>() != null,
              "pointing at the shoulder hovers the bear (hover = " + (hover != null ? hover.name : "none") + ")");

        // E on the bags opens them like a chest
        gear.GetComponentsInChildren<TackPart>().FirstOrDefault()?.Interact(player, false, false);
        // The loop polls once per frame for up to 3 real seconds and stops as soon as the
        // inventory shows.
        float until = Time.realtimeSinceStartup + 3f;
        while (!InventoryGui.IsVisible() && Time.realtimeSinceStartup < until) yield return null;
        // Seeing the inventory is not enough; the open container must be this bear's Bags.
        Check(InventoryGui.IsVisible() && InventoryGui.instance.m_currentContainer == gear.Bags,
              "E on the bags opens them like a chest");
        yield return new WaitForSecondsRealtime(0.5f);

        // The items go in while the bags are open. This wood and stone are what the death check
        // later looks for among the drops.
        bags.AddItem(ObjectDB.instance.GetItemPrefab("Wood"), 20);
        bags.AddItem(ObjectDB.instance.GetItemPrefab("Stone"), 10);
        yield return StartCoroutine(Shot("b_bags_open"));
        InventoryGui.instance.Hide();
        yield return new WaitForSecondsRealtime(1.2f);

        // After the bags are closed, the bear's ZDO must hold an item byte array.
        Check(gear.NView.GetZDO().GetByteArray(ZDOVars.s_items) != null, "bag contents are saved in the bear's ZDO");
        // alt = true is the Shift+E removal. With wood and stone inside, Kind must stay
        // Saddlebags.
        gear.GetComponentsInChildren<TackPart>().FirstOrDefault()?.Interact(player, false, true);
        yield return new WaitForSecondsRealtime(0.5f);
        Check(gear.Kind == TackKind.Saddlebags, "full bags cannot be taken off");

        // a dead bear drops its bags and what was in them
        at = gear.transform.position;
        // The player is put 16 m back along world z, outside the 6 m radius used to collect drops.
        Stand(player, at + new Vector3(0f, 0f, -16f));
        yield return new WaitForSecondsRealtime(0.3f);
        // No attacker is set, so only the 99999 damage at the bear's position is applied.
        var death = new HitData { m_point = at };
        death.m_damage.m_damage = 99999f;
        gear.Character.Damage(death);
        yield return new WaitForSecondsRealtime(2f);

        // Every ItemDrop in the scene is found, then only those within 6 m of the death point are
        // kept.
        var drops = UnityEngine.Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None).Where(NearBear).ToList();
        // Items.KindOf picks out the bags themselves from the loose contents.
        var bagDrop = drops.FirstOrDefault(d => Items.KindOf(d.m_itemData) == TackKind.Saddlebags);
        Check(bagDrop != null && bagDrop.m_itemData.m_quality == 2,
              $"a dead bear drops its bags with their quality (q = {bagDrop?.m_itemData.m_quality})");
        Check(drops.Any(d => d.m_itemData.m_shared.m_name == "$item_wood")
              && drops.Any(d => d.m_itemData.m_shared.m_name == "$item_stone"),
              "and what was in them");

        // harness bags: open bags block mounting and taking off
        var harness = TameBear(_spot + new Vector3(7f, 0f, 0f), 0f, false, "Bjorn");
        yield return new WaitForSecondsRealtime(1f);
        // The harness is given at quality 4, which the dropped item must keep.
        harness.TryEquip(player, GiveTack(player, TackKind.LightWarHarness, 4));
        yield return new WaitForSecondsRealtime(1f);

        // Max health is read with the harness on, as the baseline for showing its bonus is gone.
        float health = harness.Character.GetMaxHealth();
        Stand(player, harness.transform.position + harness.transform.right * -2.8f);
        // The bags are opened with a direct Interact call, with no aiming.
        harness.Bags.Interact(player, false, false);
        until = Time.realtimeSinceStartup + 3f;
        while (!InventoryGui.IsVisible() && Time.realtimeSinceStartup < until) yield return null;
        Check(InventoryGui.IsVisible() && InventoryGui.instance.m_currentContainer == harness.Bags,
              "the harness bags are open");

        // Both the mount and the removal attempt happen while the bags are still open.
        harness.Saddle.Interact(player, false, false);
        yield return new WaitForSecondsRealtime(0.8f);
        Check(!player.IsRiding(), "no mounting while the bags are open");
        harness.RequestUnequip(player);
        yield return new WaitForSecondsRealtime(0.8f);
        Check(harness.Kind == TackKind.LightWarHarness, "no taking off while the bags are open");
        InventoryGui.instance.Hide();
        yield return new WaitForSecondsRealtime(1.2f);

        Stand(player, harness.transform.position + new Vector3(0f, 0f, -16f));
        yield return new WaitForSecondsRealtime(0.3f);
        // The second removal comes after the inventory is hidden. These harness bags were never
        // filled, so they are empty.
        harness.RequestUnequip(player);
        yield return new WaitForSecondsRealtime(1.5f);

        Check(harness.Kind == TackKind.None, "an empty harness comes off with Shift+E");
        // Unlike the saddlebag check, this search has no distance filter. The first
        // LightWarHarness drop anywhere is taken.
        var harnessDrop = UnityEngine.Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None)
            .FirstOrDefault(d => Items.KindOf(d.m_itemData) == TackKind.LightWarHarness);
        Check(harnessDrop != null && harnessDrop.m_itemData.m_quality == 4,
              $"it drops as an item with its quality (q = {harnessDrop?.m_itemData.m_quality})");
        Check(harness.Character.GetMaxHealth() < health,
              $"health bonus gone with it ({health:0} → {harness.Character.GetMaxHealth():0})");
        Check(!harness.Saddle.gameObject.activeSelf, "the saddle object is off again");
        Flush();
    }

    /// <summary>
    /// Breeds two tame bears by backdating the pregnancy and calling the private Procreate
    /// directly. It then ages the cubs the same way through GrowUpdate.
    /// </summary>
    private IEnumerator BreedScene()
    {
        var player = Player.m_localPlayer;
        yield return StartCoroutine(Scene(player));

        // Yaws of 90 and 270 face the two bears toward each other, 3 m apart.
        var mother = TameBear(_spot + new Vector3(-1.5f, 0f, 4f), 90f, false, "Bjorn");
        var father = TameBear(_spot + new Vector3(1.5f, 0f, 4f), 270f, false, "Bjorn");
        yield return new WaitForSecondsRealtime(2f);

        Feed(mother.Character);
        Feed(father.Character);
        var procreation = mother.GetComponent<Procreation>();
        Check(procreation != null && procreation.m_offspring != null && procreation.m_offspring.name == "Bjorn_cub",
              "a tame bear breeds cubs (" + procreation?.m_offspring?.name + ")");
        Check(procreation != null && procreation.ReadyForProcreation(), "a fed tame bear is ready to breed");

        // with breeding switched off nothing is born
        var zdo = mother.NView.GetZDO();
        // Breeding is turned off before a forced Procreate that would otherwise give birth.
        Cfg.Breeding.Value = false;
        // Backdating the pregnancy start by PregnancySeconds + 5 makes it overdue. With 60 s, the
        // start is set 65 s in the past.
        zdo.Set(ZDOVars.s_pregnant, ZNet.instance.GetTime().AddSeconds(-Cfg.PregnancySeconds.Value - 5).Ticks);
        // A snapshot of all characters, so any character absent from it after Procreate counts as
        // newborn.
        var existing = new HashSet<Character>(Character.GetAllCharacters());
        // Procreate is not public, so it is called through reflection instead of waiting for its
        // own timer.
        AccessTools.Method(typeof(Procreation), "Procreate").Invoke(procreation, null);
        yield return null;
        Check(!Character.GetAllCharacters().Any(c => !existing.Contains(c)), "with breeding switched off no cub is born");

        Cfg.Breeding.Value = true;
        Character cub = null;
        zdo.Set(ZDOVars.s_pregnant, ZNet.instance.GetTime().AddSeconds(-Cfg.PregnancySeconds.Value - 5).Ticks);
        var before = new HashSet<Character>(Character.GetAllCharacters());
        AccessTools.Method(typeof(Procreation), "Procreate").Invoke(procreation, null);
        yield return null;

        cub = Character.GetAllCharacters().FirstOrDefault(c => !before.Contains(c));
        Check(cub != null, "a cub is born");
        // Every later check needs the cub, so the scene flushes and ends here.
        if (cub == null)
        {
            Flush();
            yield break;
        }
        Check(cub.IsTamed(), "the cub is born tame");
        // The x scale must be within 0.01 of Taming.CubScale.
        Check(Mathf.Abs(cub.transform.localScale.x - Taming.CubScale) < 0.01f,
              $"the cub is a small bear (scale {cub.transform.localScale.x:0.00})");
        // Blood is 0 here because the mother's Born key has not been set yet.
        Check(cub.GetComponent<ZNetView>().GetZDO().GetInt(Keys.Blood) == 0, "a plain bear's cub has no Bearborn blood");
        yield return new WaitForSecondsRealtime(1.5f);
        yield return StartCoroutine(MainShot("br_cub", Look(cub.transform.position + Vector3.up * 0.9f, 200f, 6f, 1.2f)));

        _report.Add("cub hover name: " + cub.GetHoverName());
        Check(cub.GetHoverName() == Lang.T("br_cub"), "it is called " + cub.GetHoverName());

        // a Bearborn mother passes the blood on
        mother.NView.GetZDO().Set(Keys.Born, 1, false);
        // The mother is fed again and her pregnancy backdated again before the second forced
        // birth.
        Feed(mother.Character);
        zdo.Set(ZDOVars.s_pregnant, ZNet.instance.GetTime().AddSeconds(-Cfg.PregnancySeconds.Value - 5).Ticks);
        before = new HashSet<Character>(Character.GetAllCharacters());
        AccessTools.Method(typeof(Procreation), "Procreate").Invoke(procreation, null);
        yield return null;

        var bornCub = Character.GetAllCharacters().FirstOrDefault(c => !before.Contains(c));
        Check(bornCub != null && bornCub.GetComponent<ZNetView>().GetZDO().GetInt(Keys.Blood) == 1,
              "a Bearborn's cub carries the blood");

        // Setting the chance to 1 makes inheritance certain while both cubs grow. The saved value
        // is put back right after.
        float chance = Cfg.BearbornInheritChance.Value;
        Cfg.BearbornInheritChance.Value = 1f;
        var grown = GrowUp(cub);
        // bornCub may be null if the second birth failed, and GrowUp needs a real cub.
        var grownBorn = bornCub != null ? GrowUp(bornCub) : null;
        Cfg.BearbornInheritChance.Value = chance;
        yield return new WaitForSecondsRealtime(1f);

        Check(grown != null && grown.IsTamed(), "the cub grows into a tame bear");
        // The check expects BornState -1 for a bear grown from a cub without the blood.
        Check(grown != null && grown.GetComponent<Bearborn>().BornState == -1,
              $"a plain cub grows into a plain bear ({grown?.GetComponent<Bearborn>().BornState})");
        Check(grownBorn != null && grownBorn.GetComponent<Bearborn>().IsBorn,
              $"a cub with the blood grows into a Bearborn ({grownBorn?.GetComponent<Bearborn>().BornState})");
        // Health must be within 1 point of the maximum.
        Check(grownBorn != null && Mathf.Abs(grownBorn.GetHealth() - grownBorn.GetMaxHealth()) < 1f,
              $"and starts with full health ({grownBorn?.GetHealth():0}/{grownBorn?.GetMaxHealth():0})");
        Check(procreation.m_maxCreatures == Cfg.MaxBearsNearby.Value,
              $"at most {Cfg.MaxBearsNearby.Value} bears and cubs nearby");
        Flush();

        // The grown bear is a different Character from the cub. The spawn time is backdated by the
        // grow time plus 5 s, GrowUpdate is called through reflection, and the first character not
        // in the snapshot is returned, or null if none appeared.
        Character GrowUp(Character young)
        {
            var known = new HashSet<Character>(Character.GetAllCharacters());
            var growup = young.GetComponent<Growup>();
            young.GetComponent<ZNetView>().GetZDO().Set(ZDOVars.s_spawnTime,
                ZNet.instance.GetTime().AddSeconds(-growup.m_growTime - 5).Ticks);
            AccessTools.Method(typeof(Growup), "GrowUpdate").Invoke(growup, null);
            return Character.GetAllCharacters().FirstOrDefault(c => !known.Contains(c));
        }
    }

    /// <summary>
    /// A tame Bearborn gains levels from experience and grows with them, then falls, sleeps off
    /// its wounds instead of dying, and wakes.
    /// </summary>
    private IEnumerator BornScene()
    {
        var player = Player.m_localPlayer;
        yield return StartCoroutine(Scene(player));
        // Turned to face the player 15 m away, for the shot.
        var bear = TameBear(_spot + new Vector3(0f, 0f, 6f), 180f, true);
        yield return new WaitForSecondsRealtime(1.5f);
        var born = bear.GetComponent<Bearborn>();
        // Level 1 at start is the base that the XpFor(4) step must take to exactly 4.
        Check(born != null && born.IsBorn && born.Level == 1, $"a tame Bearborn starts at level 1 ({born?.Level})");
        // Nothing below works without the component, so the scene ends here.
        if (born == null) { Flush(); yield break; }
        // Size and max health at level 1 are the baselines for the ratios checked after levelling.
        var size1 = bear.Size;
        var max1 = bear.Character.GetMaxHealth();
        // Healed first, so the check below starts from full health.
        bear.Character.SetHealth(max1);

        // The experience of level 4 at once: three levels up, and a second for the scale to
        // follow.
        born.AddXp(BornRules.XpFor(4));
        yield return new WaitForSecondsRealtime(1f);
        // The expected growth is the ratio of the rule's scales at levels 4 and 1. If those were
        // 1.00 and 1.15, the size must grow by ×1.150 within 0.01.
        var grow = BornRules.Scale(4, Cfg.Born) / BornRules.Scale(1, Cfg.Born);
        var max4 = bear.Character.GetMaxHealth();
        _report.Add($"born: level {born.Level} at {born.Xp:0} XP, size {size1:0.00} → {bear.Size:0.00}, max health {max1:0} → {max4:0}");
        Check(born.Level == 4, $"experience raises the Bearborn's level (must be 4) = {born.Level}");
        Check(Mathf.Abs(bear.Size / size1 - grow) < 0.01f, $"it grows with its level (×{bear.Size / size1:0.000}, rule ×{grow:0.000})");
        // Full health stays full under the new maximum.
        Check(max4 > max1 && Mathf.Abs(bear.Character.GetHealth() - max4) < 1f,
            $"and gains health at full health ({bear.Character.GetHealth():0}/{max4:0})");

        // A blow far past its health from no player: it falls asleep instead of dying. The
        // shortest sleep keeps the wait short; the old length is put back afterwards.
        var seconds = Cfg.HibernationSeconds.Value;
        Cfg.HibernationSeconds.Value = 5;
        // No attacker is set, which this scene treats as a blow from no player.
        bear.Character.Damage(new HitData { m_point = bear.transform.position + Vector3.up, m_damage = { m_damage = 99999f } });
        // The loop polls each frame for up to 5 s until Sleeping turns true.
        var until = Time.realtimeSinceStartup + 5f;
        while (!born.Sleeping && Time.realtimeSinceStartup < until) yield return null;
        Check(born.Sleeping && !bear.Character.IsDead() && bear.Character.GetHealth() >= 1f,
            $"the fallen Bearborn sleeps instead of dying ({born.SleepLeft:0} s left, health {bear.Character.GetHealth():0})");
        // Camera distance and target height scale with Size, so the grown bear stays in frame.
        yield return StartCoroutine(MainShot("born_sleep", Look(bear.transform.position + Vector3.up * bear.Size, 180f, 7f * bear.Size, 1.5f)));

        // Polled every frame, so the health is read in the frame it wakes, before any regen.
        until = Time.realtimeSinceStartup + Cfg.HibernationSeconds.Value + 5f;
        while (born.Sleeping && Time.realtimeSinceStartup < until) yield return null;
        // The old sleep length is restored only after the wake-up wait, which used the shortened
        // value for its timeout.
        Cfg.HibernationSeconds.Value = seconds;
        var share = bear.Character.GetHealth() / bear.Character.GetMaxHealth();
        Check(!born.Sleeping && !bear.Character.IsDead(), "and wakes up again");
        // The share must be within 2 points of 30 %. For example, 0.29 passes and 0.33 fails.
        Check(Mathf.Abs(share - 0.3f) < 0.02f, $"with 30 % of its health ({share:P0})");
        Check(born.Level == 4, $"still at level 4 ({born.Level})");
        // The bear is removed through its ZNetView once the checks are done.
        bear.NView.Destroy();
        Flush();
    }
}
