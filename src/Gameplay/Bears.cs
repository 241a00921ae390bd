/*
 * Two pieces work here. TackPart is a child object of a BearGear that turns hovering and using the
 * bear's bags or barding into calls on that gear, building its text from the gear's kind, quality
 * and bag inventory. Taming clones the Bjorn prefab into a small, timid cub once the vanilla
 * prefabs exist. When ZNetScene wakes, it fits each configured bear prefab with taming, food and
 * breeding that spawns that cub. Refit applies the same settings again when the config changes or
 * is synced, both to prefabs and to characters already alive. A Procreate prefix stops cub births
 * while breeding is switched off.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BearRiding.Core;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;

namespace BearRiding.Gameplay
{
	// A part of the bear's tack that can be hovered and used: its bags or its barding
	public class TackPart : MonoBehaviour, Hoverable, Interactable
	{
		public enum Role { Bags, Barding }

		private BearGear _gear;
		private Role _role;

		public static TackPart Create(BearGear gear, Role role)
		{
			GameObject go = new GameObject("BearRiding_" + role);
			// Passing false keeps no world position, so the part sits at the gear's local origin
			// and moves with it.
			go.transform.SetParent(gear.transform, false);

			TackPart part = go.AddComponent<TackPart>();
			part._gear = gear;
			part._role = role;
			return part;
		}

		public string GetHoverText()
		{
			// With no gear or no Tameable the part shows no hover text at all.
			if (_gear == null || _gear.Tameable == null) return "";

			TackKind kind = _gear.Kind;
			string text;

			if (_role == Role.Bags)
			{
				Inventory inv = _gear.Bags != null ? _gear.Bags.GetInventory() : null;
				int count = inv != null ? inv.NrOfItems() : 0;
				// The slot limit comes from TackRules for the current kind, quality and config, so
				// it follows a config change without needing a refit.
				int slots = TackRules.For(kind, _gear.Quality, Cfg.Current).BagSlots;

				text = _gear.Tameable.GetHoverName() + " – " + Lang.T("br_bags_hover", count, slots)
				       + "\n[<color=yellow><b>$KEY_Use</b></color>] " + Lang.T("br_open_bags");
			}
			else
			{
				// The split is limited to two pieces, so lines[0] holds only the Tameable's first
				// line and the rest is dropped; null hover text becomes "", so lines[0] always
				// exists.
				string [] lines = (_gear.Tameable.GetHoverText() ?? "").Split(new[] { '\n' }, 2);
				text = lines[0]
				       + "\n" + Lang.T("br_wears", Lang.Name(kind, _gear.Quality))
				       + "\n[<color=yellow><b>$KEY_Use</b></color>] $hud_pet";
			}

			// The take-off hint shows the gamepad alt combination only when non-classic controls
			// and a gamepad are both active.
			string altKey = ZInput.IsNonClassicFunctionality() && ZInput.IsGamepadActive()
				? "$KEY_AltKeys + $KEY_Use"
				: "$KEY_AltPlace + $KEY_Use";
			text += "\n[<color=yellow><b>" + altKey + "</b></color>] " + Lang.T("br_takeoff", Lang.L("$" + Lang.Token(kind)));

			// Tokens such as $KEY_Use and $hud_pet are resolved once, after the whole text is
			// joined.
			return Localization.instance.Localize(text);
		}

		public float GetHoverOffset() => 0f;
		public string GetHoverName() => _gear != null && _gear.Tameable != null ? _gear.Tameable.GetHoverName() : "";

		public bool Interact(Humanoid user, bool hold, bool alt)
		{
			// A held use does nothing and reports false.
			if (hold || _gear == null) return false;

			// Alt use is handled before the ridden check, so an unequip request is sent for either
			// role even while the bear is ridden.
			if (alt)
			{
				_gear.RequestUnequip(user);
				return true;
			}

			// A plain use on the barding is passed on to the Tameable, which matches the $hud_pet
			// hint.
			if (_role == Role.Barding) return _gear.Tameable.Interact(user, false, false);

			// The bags can't be opened while the bear is ridden
			if (_gear.IsRidden)
			{
				user.Message(MessageHud.MessageType.Center, Lang.T("br_msg_ridden"));
				return true;
			}

			// Without a bags container the use fails and returns false.
			return _gear.Bags != null && _gear.Bags.Interact(user, false, false);
		}

		// Using an item on the part tries to equip it on the bear
		public bool UseItem(Humanoid user, ItemDrop.ItemData item) => _gear != null && _gear.TryEquip(user, item);
	}

	// Makes the configured bears tameable and lets them breed cubs that grow up into bears
	public static class Taming
	{
		public const string CubPrefab = "Bjorn_cub";
		public const float CubScale = 0.4f;

		public static void Init()
		{
			PrefabManager.OnVanillaPrefabsAvailable += AddCub;
			SynchronizationManager.OnConfigurationSynchronized += (_, __) => Refit();

			// Each handler compares ChangedSetting with its own entry, so only these five settings
			// trigger a refit, even if they share one config file.
			foreach (ConfigEntryBase e in new ConfigEntryBase [] { Cfg.TamingMinutes, Cfg.BearFood, Cfg.MaxBearsNearby, Cfg.PregnancySeconds, Cfg.CubGrowMinutes })
			{
				e.ConfigFile.SettingChanged += (_, a) => { if (a.ChangedSetting == e) Refit(); };
			}
		}

		// Applies the settings again to the prefabs and to the characters already in the world
		internal static void Refit()
		{
			try
			{
				ZNetScene scene = ZNetScene.instance;
				// Before a scene exists there is nothing to refit; the ZNetScene.Awake postfix
				// fits the prefabs later.
				if (scene == null) return;

				foreach (GameObject prefab in scene.m_prefabs)
				{
					// The filter matches the postfix's filter; Fit reads MonsterAI without a null
					// check, so that component is required here.
					if (prefab != null && IsBear(prefab.name) && prefab.GetComponent<Humanoid>() != null && prefab.GetComponent<MonsterAI>() != null)
					{
						Fit(scene, prefab);
					}
				}

				// Live characters keep their own component copies, so they are updated here as
				// well as the prefabs. Cubs are found by their BearCub component, and the grow
				// time is converted from minutes to seconds, e.g. 30 becomes 1800.
				foreach (Character c in Character.GetAllCharacters())
				{
					if (c == null) continue;

					Bearborn b = c.GetComponent<Bearborn>();
					if (b != null) b.ApplyConfig();

					Growup g = c.GetComponent<Growup>();
					if (g != null && c.GetComponent<BearCub>() != null) g.m_growTime = Cfg.CubGrowMinutes.Value * 60f;
				}
			}
			catch (Exception err)
			{
				// The try wraps the whole loop, so one failure skips every prefab and character
				// after it.
				BearRidingPlugin.Log.LogWarning("Could not apply the bear settings: " + err.Message);
			}
		}

		// Spirit caller variants and the cub itself never count as bears
		public static bool IsBear(string prefabName)
			=> !string.IsNullOrEmpty(prefabName)
			   && prefabName.IndexOf("spiritcaller", StringComparison.OrdinalIgnoreCase) < 0
			   && prefabName != CubPrefab
			   && RecipeText.Matches(prefabName, Cfg.Bears.Value);

		// ---------------------------------------------------------------- the cub ---

		private static void AddCub()
		{
			try
			{
				GameObject bjorn = PrefabManager.Instance.GetPrefab("Bjorn");
				if (bjorn == null)
				{
					BearRidingPlugin.Log.LogError("No Bjorn prefab: bear cubs are not available.");
					return;
				}

				// The clone is registered under the name Bjorn_cub and scaled to 0.4 of the
				// adult's size.
				GameObject cub = PrefabManager.Instance.CreateClonedPrefab(CubPrefab, bjorn);
				cub.transform.localScale = Vector3.one * CubScale;

				// A cub neither breeds nor is tamed itself
				foreach (Procreation p in cub.GetComponents<Procreation>()) UnityEngine.Object.DestroyImmediate(p);
				// DestroyImmediate removes the components at once, so the later GetComponent calls
				// and the registered prefab no longer see them.
				foreach (Tameable t in cub.GetComponents<Tameable>()) UnityEngine.Object.DestroyImmediate(t);

				// A cub behaves like a timid animal rather than a monster
				MonsterAI mon = cub.GetComponent<MonsterAI>();
				// AnimalAI is added before MonsterAI is destroyed, so its shared BaseAI fields can
				// be copied first; with no MonsterAI it keeps its defaults.
				AnimalAI ai = cub.AddComponent<AnimalAI>();
				if (mon != null)
				{
					CopyBaseAI(mon, ai);
					UnityEngine.Object.DestroyImmediate(mon);
				}
				ai.m_timeToSafe = 4f;
				ai.m_passiveAggresive = false;

				Character ch = cub.GetComponent<Humanoid>();
				ch.m_name = "$br_cub";
				ch.m_health = 80f;
				ch.m_runSpeed = 5f;
				ch.m_speed = 2.5f;
				// Death effects whose prefab name contains "ragdoll" in any letter case are
				// dropped.
				ch.m_deathEffects = Without(ch.m_deathEffects, "ragdoll");

				CharacterDrop drop = cub.GetComponent<CharacterDrop>();
				if (drop != null)
				{
					GameObject meat = PrefabManager.Instance.GetPrefab("BjornMeat");
					// The cub drops exactly one BjornMeat, not scaled by level; without that
					// prefab it drops nothing.
					drop.m_drops = meat != null
						? new List<CharacterDrop.Drop> { new CharacterDrop.Drop { m_prefab = meat, m_amountMin = 1, m_amountMax = 1, m_chance = 1f, m_levelMultiplier = false } }
						: new List<CharacterDrop.Drop>();
				}

				Growup g = cub.AddComponent<Growup>();
				g.m_grownPrefab = bjorn;
				// The Growup replaces the cub with a full Bjorn after m_growTime seconds and
				// passes on the tamed state.
				g.m_inheritTame = true;
				g.m_growTime = Cfg.CubGrowMinutes.Value * 60f;

				// The BearCub component is how Refit finds cubs, and its Awake copies the mother's
				// bloodline onto the cub.
				cub.AddComponent<BearCub>();

				PrefabManager.Instance.AddPrefab(cub);
			}
			catch (Exception e)
			{
				BearRidingPlugin.Log.LogError("Could not make the bear cub: " + e);
			}
			finally
			{
				// Once: the vanilla prefabs come around again every time a world is (re)opened
				PrefabManager.OnVanillaPrefabsAvailable -= AddCub;
			}
		}

		private static void CopyBaseAI(BaseAI from, BaseAI to)
		{
			// Only fields declared on or inherited publicly into BaseAI are read, so MonsterAI's
			// own fields are not copied. Of those, it copies the ones Unity serializes: public or
			// marked SerializeField, but not NonSerialized or readonly. A failed set is ignored,
			// and copying goes on with the next field.
			foreach (FieldInfo f in typeof(BaseAI).GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
			{
				if (f.IsNotSerialized || f.IsInitOnly) continue;
				if (!f.IsPublic && f.GetCustomAttribute<UnityEngine.SerializeField>() == null) continue;

				try { f.SetValue(to, f.GetValue(from)); } catch (Exception) { }
			}
		}

		private static EffectList Without(EffectList list, string contains)
		{
			// A null list gives an empty list; otherwise entries with a null prefab are kept and
			// only the matching names are removed.
			if (list == null) return new EffectList();

			return new EffectList
			{
				m_effectPrefabs = list.m_effectPrefabs
					.Where(e => e.m_prefab == null || e.m_prefab.name.IndexOf(contains, StringComparison.OrdinalIgnoreCase) < 0)
					.ToArray()
			};
		}

		// ---------------------------------------------------------------- the bears ---

		// Refines one bear prefab
		private static void Fit(ZNetScene scene, GameObject bear)
		{
			GameObject lox = scene.GetPrefab("Lox");
			Tameable loxTameable = lox != null ? lox.GetComponent<Tameable>() : null;
			Procreation loxBreeding = lox != null ? lox.GetComponent<Procreation>() : null;

			MonsterAI mon = bear.GetComponent<MonsterAI>();
			// The bear's idle sound is reused as its petting, love and birth sound.
			EffectList purr = mon.m_idleSound ?? new EffectList();

			// Let the sleeping state be synced
			ZSyncAnimation zsa = bear.GetComponent<ZSyncAnimation>();
			// The Contains check stops repeated refits from adding "sleeping" more than once.
			if (zsa != null && !zsa.m_syncBools.Contains("sleeping")) zsa.m_syncBools.Add("sleeping");

			Tameable tame = bear.GetComponent<Tameable>();
			// The defaults are set only on a newly added Tameable, so an existing one keeps its
			// values; only the taming time is reapplied on every call.
			if (tame == null)
			{
				tame = bear.AddComponent<Tameable>();
				if (loxTameable != null) { tame.m_tamedEffect = loxTameable.m_tamedEffect; tame.m_sootheEffect = loxTameable.m_sootheEffect; }
				tame.m_petEffect = purr;
				tame.m_commandable = true;
				tame.m_fedDuration = 600f;   // ten minutes
				tame.m_dropSaddleOffset = new Vector3(0f, 2.6f, 0f);
				tame.m_dropSaddleOnDeath = false;
			}
			tame.m_tamingTime = Cfg.TamingMinutes.Value * 60f;

			// What they eat
			List<ItemDrop> food = new List<ItemDrop>();
			// A BearFood value like "A, B" is rewritten as "A:1,B:1" for RecipeText.Parse. A null
			// value becomes empty, and each name is looked up as a scene prefab.
			foreach (KeyValuePair<string, int> f in RecipeText.Parse(string.Join(",", (Cfg.BearFood.Value ?? "").Split(new[] { ',' }).Select(s => s.Trim() + ":1")), null))
			{
				GameObject prefab = scene.GetPrefab(f.Key);
				ItemDrop item = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
				if (item != null) food.Add(item);
				else BearRidingPlugin.Log.LogWarning("BearFood: no item " + f.Key);
			}
			// If no food item is found, the existing consume list is kept and not cleared.
			if (food.Count > 0) mon.m_consumeItems = food;

			// Breeding, capped by the number of bears nearby
			Procreation pro = bear.GetComponent<Procreation>();

			GameObject cub = scene.GetPrefab(CubPrefab);
			// Without the cub prefab the bear gets no breeding, and the cub's grow time is not set
			// here either.
			if (cub == null) return;

			if (pro == null)
			{
				// As with Tameable, these values are set only when Procreation is newly added.
				pro = bear.AddComponent<Procreation>();
				pro.m_updateInterval = 30f;
				pro.m_partnerCheckRange = 5f;
				pro.m_totalCheckRange = 10f;
				pro.m_pregnancyChance = 0.33f;
				pro.m_requiredLovePoints = 4;
				pro.m_spawnOffset = 2.5f;

				pro.m_loveEffects = Mix(loxBreeding != null ? loxBreeding.m_loveEffects : null, purr);
				pro.m_birthEffects = Mix(loxBreeding != null ? loxBreeding.m_birthEffects : null, purr);
			}

			// The offspring, cap and pregnancy length are set on every call, so a refit changes
			// them on an existing Procreation too.
			pro.m_offspring = cub;
			pro.m_maxCreatures = Cfg.MaxBearsNearby.Value;
			pro.m_pregnancyDuration = Cfg.PregnancySeconds.Value;

			Growup g = cub.GetComponent<Growup>();
			if (g != null) g.m_growTime = Cfg.CubGrowMinutes.Value * 60f;
		}

		// The visual effect is taken from the Lox's version and the sound from the animal's own
		private static EffectList Mix(EffectList visuals, EffectList sounds)
		{
			List<EffectList.EffectData> data = new List<EffectList.EffectData>();

			if (visuals != null)
			{
				// From the Lox's effects, only entries with a prefab whose name doesn't start with
				// "sfx_" (any case) are kept. Every entry from sounds is then appended, and a null
				// list adds nothing.
				data.AddRange(visuals.m_effectPrefabs.Where(e => e.m_prefab != null && !e.m_prefab.name.StartsWith("sfx_", StringComparison.OrdinalIgnoreCase)));
			}

			if (sounds != null) data.AddRange(sounds.m_effectPrefabs);

			return new EffectList { m_effectPrefabs = data.ToArray() };
		}

		// ---------------------------------------------------------------- patches -----------------

		// Fits every bear prefab once the scene has loaded its prefabs
		[HarmonyPatch(typeof(ZNetScene), "Awake")]
		private static class MakeBearsTameable
		{
			private static void Postfix(ZNetScene __instance)
			{
				try
				{
					// The whole loop is inside the try, so an exception on one prefab stops the
					// fitting of the rest.
					foreach (GameObject prefab in __instance.m_prefabs)
					{
						if (prefab != null && IsBear(prefab.name) && prefab.GetComponent<Humanoid>() != null && prefab.GetComponent<MonsterAI>() != null)
						{
							Fit(__instance, prefab);
						}
					}
				}
				catch (Exception e)
				{
					BearRidingPlugin.Log.LogError("Could not make the bears tameable: " + e);
				}
			}
		}

		// One switch for "do bears breed?": off and no cubs are born
		[HarmonyPatch(typeof(Procreation), "Procreate")]
		private static class BreedingSwitch
		{
			/// <summary>
			/// The prefix returns false only when breeding is off and the offspring is the cub.
			/// With Breeding off, a bear whose offspring is Bjorn_cub skips Procreate, while a Lox
			/// still breeds.
			/// </summary>
			[HarmonyPriority(Priority.VeryHigh)]
			private static bool Prefix(Procreation __instance)
				=> Cfg.Breeding.Value || __instance.m_offspring == null || __instance.m_offspring.name != CubPrefab;
		}
	}
}
