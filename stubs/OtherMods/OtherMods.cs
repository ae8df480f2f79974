// Stand-ins for three other mods that OdinHorse makes room for (DualWield, Windstride's bow animations,
// BetterRiding); they can't be had here. Only the members OdinHorse looks for, each doing what its name
// says. Only the tests load them.
using UnityEngine;

namespace DualWield
{
	public static class DualWield
	{
		/// Swaps the player's animator controller for the dual-wield one.
		public static void FastReplaceRAC(Player player, RuntimeAnimatorController controller) => player.m_animator.runtimeAnimatorController = controller;
	}
}

namespace QuickMod.BowString
{
	/// Poses the bow hand while drawing; OdinHorse only finds it and switches it off, so it stays empty here.
	public sealed class BowDrawDriver : MonoBehaviour;
}

namespace BetterRiding.Behaviour
{
	public sealed class MountAttackController : MonoBehaviour
	{
		/// Attacks from the mount with the rider's weapon when the rider asks.
		public void Update()
		{
			if (Player.m_localPlayer is { } player && player.IsAttached() && player.m_attack && player.GetCurrentWeapon() is { } weapon)
			{
				player.m_currentAttack = weapon.m_shared.m_attack.Clone();
				player.m_currentAttack.Start(player, null, player.m_zanim, weapon);
			}
		}

		public static class Ygg_RestrictPlayerAttack
		{
			/// Keeps a seated player from attacking.
			public static bool Prefix(Player player)
			{
				if (player.IsAttached())
				{
					player.m_attack = false;
				}

				return !player.IsAttached();
			}
		}
	}
}
