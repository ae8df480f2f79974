/*
 * Runs a seated rider alongside components from three other riding and animation mods. It checks
 * that they are held off while the rider fights with a weapon that has mounted attacks, and that
 * they behave normally again after dismounting.
 */
using BetterRiding.Behaviour;
using OdinHorse.Example;
using QuickMod.BowString;
using UnityEngine;
using Xunit;

namespace OdinHorse.Tests;

public sealed class OtherModsTests(Game game) : GameTest(game)
{
	[Fact]
	public void OtherModsArePausedWhileTheRiderFights()
	{
		(Player rider, _) = Ride();
		BowDrawDriver driver = rider.gameObject.AddComponent<BowDrawDriver>();
		MountAttackController better = rider.gameObject.AddComponent<MountAttackController>();
		// The local player is set only for this test and cleared at the end.
		Player.m_localPlayer = rider;
		rider.m_rightItem = World.Weapon("swing_longsword");
		World.Frame(rider);
		Assert.False(driver.enabled);
		RuntimeAnimatorController? mounted = rider.m_animator.runtimeAnimatorController;
		DualWield.DualWield.FastReplaceRAC(rider, World.PlayerController);
		// A controller swap from another mod is refused while mounted, so the mounted override
		// stays.
		Assert.Same(mounted, rider.m_animator.runtimeAnimatorController);
		rider.m_attack = true;
		better.Update();
		MountAttackController.Ygg_RestrictPlayerAttack.Prefix(rider);
		Assert.False(rider.InAttack());
		// With a mounted weapon, the other mod's prefix starts no attack and the rider's own
		// attack input is kept.
		Assert.True(rider.m_attack);

		// A weapon with no mounted attacks: the rider doesn't fight, BetterRiding does.
		rider.m_rightItem = World.Weapon("emote_wave");
		better.Update();
		MountAttackController.Ygg_RestrictPlayerAttack.Prefix(rider);
		Assert.True(rider.InAttack());
		Assert.False(rider.m_attack);

		rider.AttachStop();
		World.Frame(rider);
		// After dismounting, the bow-draw driver is back on and the swap is no longer refused.
		Assert.True(driver.enabled);
		DualWield.DualWield.FastReplaceRAC(rider, mounted!);
		Assert.Same(mounted, rider.m_animator.runtimeAnimatorController);
		Player.m_localPlayer = null;
	}
}
