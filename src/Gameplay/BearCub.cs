using BearRiding.Core;
using HarmonyLib;
using UnityEngine;

namespace BearRiding.Gameplay
{
	// Marks a bear cub; one born to a Bearborn mother carries the bloodline
	public class BearCub : MonoBehaviour
	{
		/// <summary>
		/// Non-null only during a Procreate call. Cubs spawned any other way see null and get no
		/// bloodline.
		/// </summary>
		internal static Character Mother;

		private void Awake()
		{
			try
			{
				ZNetView nview = GetComponent<ZNetView>();
				if (Mother == null || nview == null || nview.GetZDO() == null) return;

				Bearborn bearborn = Mother.GetComponent<Bearborn>();
				// The bloodline passes only from a mother that was born herself.
				if (bearborn != null && bearborn.IsBorn) nview.GetZDO().Set(Keys.Blood, 1);
			}
			catch (System.Exception e)
			{
				BearRidingPlugin.Log.LogWarning("Cub birth: " + e.Message);
			}
		}

		// Set between Procreate() and its end, so that the cub - instantiated inside that call - can
		// see who is its mother
		[HarmonyPatch(typeof(Procreation), "Procreate")]
		private static class NoteTheMother
		{
			private static void Prefix(Procreation __instance) => BearCub.Mother = __instance.GetComponent<Character>();
			/// <summary>
			/// A finalizer runs even if Procreate throws, so the mother never lingers for the next
			/// spawn.
			/// </summary>
			private static void Finalizer() => BearCub.Mother = null;
		}
	}
}
