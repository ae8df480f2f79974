using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace OdinHorse;

/// <summary>
/// Lets a rider make the modded horse jump: the rider's jump input is taken
/// from the controls and carried out, for a stamina cost, on the machine that
/// owns the horse - directly when that is the local one, otherwise by RPC.
/// </summary>
internal static class HorseJump
{
	internal static ConfigEntry<bool> Enabled = null!;
	internal static ConfigEntry<float> JumpForce = null!;
	internal static ConfigEntry<float> JumpStamina = null!;

	private const string HorsePrefabName = "prisaren_OdinHorse";
	private const string JumpRpc = "OdinHorse_Jump";

	/// The saddle of the modded horse the player rides, identified by prefab
	/// name; null when the player rides nothing or another mount.
	private static Sadle? RiddenHorseSaddle(Player player)
	{
		// GetDoodadController can return a destroyed Unity object, which the C# pattern still
		// matches, so it is also checked against null with Unity's operator.
		if (player.GetDoodadController() is not Sadle sadle || sadle == null)
		{
			return null;
		}

		Character mount = sadle.GetCharacter();
		// Contains rather than equality, because spawned instances carry a "(Clone)" suffix.
		return mount != null && mount.gameObject.name.Contains(HorsePrefabName)
			? sadle
			: null;
	}

	/// Runs on the machine that owns the horse. The horse must be on the
	/// ground and have the stamina for the jump.
	private static void DoJump(Sadle sadle)
	{
		Character mount = sadle.GetCharacter();
		if (mount == null || !mount.IsOnGround())
		{
			return;
		}

		float cost = JumpStamina.Value;
		if (!sadle.HaveStamina(cost))
		{
			return;
		}

		sadle.UseStamina(cost);
		// The force is written just before each jump, so changes to the config take effect without
		// a restart.
		mount.m_jumpForce = JumpForce.Value;
		mount.Jump(false);
	}

	/// Consumes the rider's jump input while riding the modded horse and
	/// turns it into a horse jump.
	[HarmonyPatch(typeof(Player), nameof(Player.SetControls))]
	private static class SetControlsPatch
	{
		private static void Prefix(Player __instance, ref bool jump)
		{
			if (!jump || !Enabled.Value || RiddenHorseSaddle(__instance) is not { } sadle)
			{
				return;
			}

			// Clearing the input stops the rider's own jump while mounted.
			jump = false;
			if (sadle.m_nview.IsOwner())
			{
				DoJump(sadle);
			}
			else
			{
				// A non-owner only asks. The owner checks ground and stamina itself, so the
				// stamina change happens on one machine.
				sadle.m_nview.InvokeRPC(JumpRpc);
			}
		}
	}

	[HarmonyPatch(typeof(Sadle), nameof(Sadle.Awake))]
	private static class SadleAwakePatch
	{
		private static void Postfix(Sadle __instance)
		{
			if (__instance.m_character == null
				|| !__instance.m_character.gameObject.name.Contains(HorsePrefabName))
			{
				return;
			}

			// The RPC is registered only on the modded horse's saddle, so the call has no handler
			// on other mounts.
			__instance.m_nview.Register(JumpRpc, (long _) =>
			{
				// Ownership can move between the RPC being sent and arriving, so it is checked
				// again here.
				if (Enabled.Value && __instance.m_nview.IsOwner())
				{
					DoJump(__instance);
				}
			});
		}
	}
}
