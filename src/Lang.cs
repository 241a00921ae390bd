/*
 * Keeps every player-visible string in two static tables. Pieces holds the token, the English and
 * German name and the two descriptions for each tack kind. Texts holds keyed messages with their
 * English and German wording. Register copies both tables into one dictionary per language and
 * gives them to Jotunn's localization. The keys are stored without a leading "$". T and L look
 * text up through the game's Localization each time they are called, T adds the "$" and fills in
 * arguments, and Name joins an item name with its quality. Items builds its "$token" item names
 * from Token, and its KindOf maps those names back to kinds.
 */
using System;
using System.Collections.Generic;
using BearRiding.Core;
using Jotunn.Managers;
using UnityEngine;

namespace BearRiding;

/// <summary>
///   All player-visible text of the mod, in English and German, registered with the game's
///   localization so each one resolves to the language the player has chosen.
/// </summary>
public static class Lang
{
    /// <summary>Translation token per tack piece (the id every item lookup is built from).</summary>
    public static string Token(TackKind k)
    {
        // This is a linear scan of the six Pieces entries, and the first entry whose kind matches
        // wins. A kind that is not in the table, such as TackKind.None, falls through to
        // "br_none", which Register never adds as a key.
        foreach ((TackKind kind, string token, _, _, _, _) in Pieces)
            if (kind == k) return token;
        return "br_none";
    }

    /// <summary>The piece's English name, lower cased.</summary>
    public static string KindName(TackKind k)
    {
        // This uses the English name whatever language the player has chosen. For example,
        // LightBarding gives "light bear barding".
        foreach ((TackKind kind, _, string en, _, _, _) in Pieces)
            if (kind == k) return en.ToLowerInvariant();
        // If the kind is not in Pieces, the enum name itself is returned, so None gives "None".
        return k.ToString();
    }

    // Item names and descriptions, English and German.
    private static readonly (TackKind Kind, string Token, string En, string De, string EnDesc, string DeDesc)[] Pieces =
    {
        (TackKind.Saddle, "br_saddle", "Bear Saddle", "Bärensattel",
         "A broad riding saddle cut to a bear's back, with a wide girth and long stirrups. Put it on a tame bear and ride it.",
         "Ein breiter Reitsattel, auf den Rücken eines Bären zugeschnitten, mit breitem Bauchgurt und langen Steigbügeln. Leg ihn einem zahmen Bären auf und reite ihn."),
        (TackKind.LightBarding, "br_barding_light", "Light Bear Barding", "Leichter Bärenharnisch",
         "A padded coat with metal studs over back, flanks and chest. More armour and health, and the bear stays as fast as ever.",
         "Ein gepolsterter Rock mit Metallnieten über Rücken, Flanken und Brust. Mehr Rüstung und Leben, und der Bär bleibt so schnell wie zuvor."),
        (TackKind.HeavyBarding, "br_barding_heavy", "Heavy Bear Barding", "Schwerer Bärenharnisch",
         "Overlapping plates over neck, hump and back, and a plate for the brow. Much more armour and health, but the bear is slower.",
         "Überlappende Platten über Nacken, Buckel und Rücken und ein Stirnschild. Viel mehr Rüstung und Leben, aber der Bär wird langsamer."),
        (TackKind.Saddlebags, "br_bags", "Bear Saddlebags", "Bären-Satteltaschen",
         "Two big saddlebags on a strap across the rump. A bear that wears them carries your load.",
         "Zwei große Satteltaschen an einem Gurt über der Kruppe. Ein Bär, der sie trägt, schleppt deine Last."),
        (TackKind.LightWarHarness, "br_harness_light", "Light Bear War Harness", "Leichtes Bären-Kriegsgeschirr",
         "Saddle, light barding and saddlebags bound into one harness: ride, fight and carry at once.",
         "Sattel, leichter Harnisch und Satteltaschen zu einem Geschirr verbunden: reiten, kämpfen und tragen zugleich."),
        (TackKind.HeavyWarHarness, "br_harness_heavy", "Heavy Bear War Harness", "Schweres Bären-Kriegsgeschirr",
         "Saddle, heavy barding and saddlebags bound into one harness: ride, fight and carry at once, armoured like a fortress.",
         "Sattel, schwerer Harnisch und Satteltaschen zu einem Geschirr verbunden: reiten, kämpfen und tragen zugleich, gepanzert wie eine Festung.")
    };

    // Messages and tips. English and German in parallel; the code only works with the keys.
    private static readonly (string Key, string En, string De)[] Texts =
    {
        ("br_wears", "Wears: {0}", "Trägt: {0}"),
        ("br_quality", "quality {0}", "Stufe {0}"),
        ("br_takeoff", "Take off {0}", "{0} abnehmen"),
        ("br_open_bags", "Open the saddlebags", "Satteltaschen öffnen"),
        ("br_bags_hover", "Saddlebags ({0}/{1})", "Satteltaschen ({0}/{1})"),
        ("br_ride", "Ride", "Reiten"),
        ("br_msg_on", "{0} now wears the {1}.", "{0} trägt jetzt: {1}."),
        ("br_msg_already", "{0} already wears the {1}. Take it off first.",
            "{0} trägt schon: {1}. Erst abnehmen."),
        ("br_msg_wild", "Only a tame bear lets you put tack on it.", "Nur ein zahmer Bär lässt sich etwas anlegen."),
        ("br_msg_notbear", "The {0} only fits a bear.", "{0}: passt nur einem Bären."),
        ("br_msg_cub", "The cub is too small for that. Wait until it is grown.",
            "Das Junge ist noch zu klein dafür. Warte, bis es ausgewachsen ist."),
        ("br_msg_off", "You take the {0} off.", "Abgenommen: {0}."),
        ("br_msg_bags_full", "Empty the saddlebags first.", "Leere zuerst die Satteltaschen."),
        ("br_msg_bags_open", "Someone has the saddlebags open.", "Jemand hat die Satteltaschen offen."),
        ("br_msg_ridden", "Someone is riding this bear.", "Jemand reitet diesen Bären."),
        ("br_msg_tired", "{0} is out of breath.", "{0} ist außer Atem."),
        ("br_msg_sleeping", "{0} is sleeping off its wounds.", "{0} schläft seine Wunden aus."),
        ("br_meal_line", "Still hungry: {0} more to eat", "Noch hungrig: frisst noch {0}"),
        ("br_hint_roar", "Roar [<color=yellow><b>{0}</b></color>]", "Brüllen [<color=yellow><b>{0}</b></color>]"),
        ("br_msg_roar", "{0} roars: {1} foes shaken.", "{0} brüllt: {1} Gegner eingeschüchtert."),
        ("br_msg_roar_wait", "{0} can roar again in {1} s.", "{0} kann in {1} s wieder brüllen."),
        ("br_msg_roar_born", "Only a Bearborn can roar.", "Nur ein Bärenborn kann brüllen."),
        ("br_se_roar", "Shaken by a roar", "Vom Gebrüll eingeschüchtert"),
        ("br_se_roar_tt", "Every blow hurts more.", "Jeder Treffer schmerzt mehr."),
        ("br_hint", "Claws [<color=yellow><b>$KEY_Attack</b></color>]  Slam [<color=yellow><b>$KEY_SecondaryAttack</b></color>]  Leap [<color=yellow><b>$KEY_Jump</b></color>]  Dismount [<color=yellow><b>$KEY_Use</b></color>]",
            "Prankenhieb [<color=yellow><b>$KEY_Attack</b></color>]  Schmettern [<color=yellow><b>$KEY_SecondaryAttack</b></color>]  Satz [<color=yellow><b>$KEY_Jump</b></color>]  Absteigen [<color=yellow><b>$KEY_Use</b></color>]"),
        // Hover tooltip lines.
        ("br_tt_ride", "Lets you ride the bear", "Macht den Bären reitbar"),
        ("br_tt_stamina", "Mount stamina: <color=orange>{0}</color>", "Ausdauer des Reittiers: <color=orange>{0}</color>"),
        ("br_tt_armor", "Bear armour: <color=orange>{0}</color>", "Rüstung des Bären: <color=orange>{0}</color>"),
        ("br_tt_health", "Bear health: <color=orange>+{0} %</color>", "Leben des Bären: <color=orange>+{0} %</color>"),
        ("br_tt_speed", "Bear speed: <color=orange>{0} %</color>", "Tempo des Bären: <color=orange>{0} %</color>"),
        ("br_tt_fire", "Resistant to fire", "Widerstandsfähig gegen Feuer"),
        ("br_tt_bags", "Saddlebags: <color=orange>{0}</color> slots", "Satteltaschen: <color=orange>{0}</color> Plätze"),
        ("br_tt_use", "Use it on a tame bear to put it on. A bear wears one piece of tack at a time.",
            "Auf einen zahmen Bären anwenden, um es anzulegen. Ein Bär trägt immer nur ein Stück Geschirr."),
        ("br_tt_bind", "Bound from a saddle, a {0} and saddlebags of quality 4 or better. It takes the quality all three reach.",
            "Gebunden aus Sattel, {0} und Satteltaschen ab Stufe 4. Es erhält die Stufe, die alle drei erreichen."),
        ("br_tt_next", "Next quality at: {0}", "Nächste Stufe an: {0}"),
        ("br_cub", "Bear Cub", "Bärenjunges"),
        ("br_bearborn", "Bearborn", "Bärenborn"),
        ("br_born_line", "Bearborn · level {0} · {1}", "Bärenborn · Stufe {0} · {1}"),
        ("br_born_xp", "{0}/{1} XP", "{0}/{1} EP"),
        ("br_born_max", "fully grown", "ausgewachsen"),
        ("br_born_sleep", "Sleeping off its wounds ({0} s)", "Schläft seine Wunden aus ({0} s)"),
        ("br_pelt_0", "frost pelt", "Frostfell"),
        ("br_pelt_1", "night pelt", "Nachtfell"),
        ("br_pelt_2", "honey pelt", "Honigfell"),
        ("br_msg_levelup", "{0} grows stronger: level {1}.", "{0} wird stärker: Stufe {1}."),
        ("br_msg_hibernate", "{0} falls and sleeps off its wounds.", "{0} fällt und schläft seine Wunden aus."),
        ("br_msg_wakes", "{0} wakes up.", "{0} erwacht."),
    };

    /// <summary>
    ///   Registers all texts for English and German, one pack per language.
    /// </summary>
    public static void Register()
    {
        // Both language packs below are added to this one localization object.
        var loc = LocalizationManager.Instance.GetLocalization();

        // The capacity is the exact entry count: 47 Texts plus 2 per piece for the 6 Pieces, so
        // 59.
        var en = new Dictionary<string, string>(Texts.Length + Pieces.Length * 2);
        var de = new Dictionary<string, string>(Texts.Length + Pieces.Length * 2);
        // The indexer is used here rather than Add, so a key listed twice keeps its last wording
        // instead of throwing.
        foreach ((string key, string e, string d) in Texts)
        {
            en[key] = e;
            de[key] = d;
        }

        // Each piece adds two keys: its token and the token plus "_desc". These match the
        // "$br_saddle" and "$br_saddle_desc" name and description that Items gives the cloned
        // item.
        foreach ((TackKind _, string token, string e, string d, string ed, string dd) in Pieces)
        {
            en[token] = e;
            de[token] = d;
            en[token + "_desc"] = ed;
            de[token + "_desc"] = dd;
        }

        // "English" and "German" are the game's own language names. Only these two packs are
        // registered here.
        loc.AddTranslation("English", en);
        loc.AddTranslation("German", de);
    }

    /// <summary>
    /// The mod's own text, filled with the relevant values (e.g. the key label). Fallback: Token.
    /// </summary>
    public static string T(string token, params object[] args)
    {
        // Localize takes "$"-prefixed keys, so the prefix is added here and callers pass the bare
        // key. If Localization.instance is not set yet, the bare key itself is returned. It has no
        // placeholders, so formatting leaves it unchanged.
        string text = Localization.instance != null ? Localization.instance.Localize("$" + token) : token;
        // With no arguments the text is returned as it is, so any braces in it stay as they are.
        if (args == null || args.Length == 0) return text;
        // For example, T("br_msg_roar", "Bear", 3) gives "Bear roars: 3 foes shaken." in English.
        // If there are fewer arguments than placeholders, as in T("br_bags_hover", 2) with {1}
        // unfilled, string.Format throws FormatException, and the unformatted text is returned
        // instead.
        try { return string.Format(text, args); }
        catch (FormatException) { return text; }
    }

    /// <summary>The game's own text for a key (e.g. KEY_Use), freshly evaluated.</summary>
    public static string L(string token) => Localization.instance != null ? Localization.instance.Localize(token) : token;

    /// <summary>Item name plus quality.</summary>
    public static string Name(TackKind k, int quality) =>
        L("$" + Token(k)) + " (" + T("br_quality", TackRules.ClampQuality(quality)) + ")";
}
