/*
 * Drives the lance through whole frames. While riding it covers lowering, couching and raising,
 * strikes scaled by the mount's speed, and the unhorsing of a PvP rider; on foot it covers the
 * charge. Animation checks use Playing, which names the clip that currently stands in for a game
 * clip such as Riding_Idle.
 */
using OdinHorse.Example;
using UnityEngine;
using Xunit;

namespace OdinHorse.Tests;

public sealed class LanceTests(Game game) : GameTest(game)
{
	private static readonly int s_statei = Animator.StringToHash("statei");

	private static Player Armed(Player player)
	{
		player.m_rightItem = World.Item(MountedAttacks.LancePrefabNames[0]);
		// Two frames pass after equipping, so that the lance's tip can be found under the visuals
		// and its clip overrides are in place.
		World.Frame(player);
		World.Frame(player);
		return player;
	}

	private static void Hold(Player rider, bool attack, float seconds)
	{
		// The 0.001 slack keeps float drift from adding a step: 0.1 seconds runs five frames of
		// 0.02, not six.
		for (float time = 0f; time < seconds - 0.001f; time += 0.02f)
		{
			Controls(rider, attack);
			World.Frame(rider);
		}
	}

	private static Vector3 Tip(Player player) => player.m_visEquipment.m_rightItemInstance!.transform.Find("tip")!.position;

	[Fact]
	public void CouchedLanceStrikesByTheMountsSpeed()
	{
		(Player rider, Sadle horse) = Ride();
		Armed(rider);
		Assert.Equal("Mounted_Riding_Idle_Lance", Playing(rider, "Riding_Idle"));
		Hold(rider, true, 0.1f);
		Assert.Equal("Mounted_Lance_Lower", Playing(rider, "Riding_Idle"));
		Hold(rider, true, 0.3f);
		Assert.Equal("Mounted_Riding_Idle_LanceCouched", Playing(rider, "Riding_Idle"));
		Assert.False(rider.InAttack());
		Assert.True(rider.m_stamina < 100f);

		Character hostile = Creature(Tip(rider)), tamed = Creature(Tip(rider));
		tamed.m_tamed = true;
		Player other = World.SpawnPlayer();
		other.transform.position = Tip(rider) - Vector3.up;
		// With the horse standing still, the couched lance is expected to do no harm.
		Hold(rider, true, 0.02f);
		Assert.Equal(100f, hostile.m_health);
		horse.GetCharacter().m_body!.velocity = new Vector3(0f, 0f, 7f);
		Hold(rider, true, 0.1f);
		// Power (7 - 4) / (10 - 4) = 0.5 of the lance's 60, by an untrained skill factor of 0.4 to 0.6, once.
		Assert.InRange(hostile.m_health, 100f - 18.01f, 100f - 11.99f);
		// A tamed creature and a player without PvP are spared; once PvP is on, the next frame is
		// expected to hurt the player.
		Assert.Equal((100f, 100f), (tamed.m_health, other.m_health));
		rider.m_pvp = true;
		Hold(rider, true, 0.02f);
		Assert.True(other.m_health < 100f);

		Hold(rider, false, 0.1f);
		Assert.Equal("Mounted_Lance_Raise", Playing(rider, "Riding_Idle"));
		Hold(rider, false, 0.4f);
		Hold(rider, true, 0.1f);
		// Released a quarter of the way down, the raise starts three quarters through.
		Hold(rider, false, 0.12f);
		Assert.Equal("Mounted_Riding_Idle_Lance", Playing(rider, "Riding_Idle"));
		rider.m_animator.SetInteger(s_statei, 4);
		World.Frame(rider);
		Assert.Equal("Mounted_Riding_Idle_LanceShield", Playing(rider, "Riding_Idle"));
	}

	[Fact]
	public void AStrongStrikeUnhorsesAPvpRiderAndRunningDryRaisesTheLance()
	{
		(Player rider, Sadle horse) = Ride();
		Armed(rider).m_pvp = true;
		horse.GetCharacter().m_body!.velocity = new Vector3(0f, 0f, 10f);
		Player victim = World.SpawnPlayer(2);
		World.Seat(victim, World.SpawnMount(2));
		victim.m_pvp = true;
		victim.transform.position = Tip(rider) - Vector3.up;
		Hold(rider, true, 0.5f);
		Assert.False(victim.IsAttached());
		// The strike's push (attack force 30 by power 1) and the unhorsing push of 12.
		Assert.True(victim.GetVelocity() == new Vector3(0f, 0f, 42f));

		// With only 0.05 stamina left the couch runs dry and the lance goes back up. Restored
		// stamina alone does not lower it again until the attack is released and pressed anew.
		rider.m_stamina = 0.05f;
		Hold(rider, true, 0.5f);
		Assert.Equal("Mounted_Riding_Idle_Lance", Playing(rider, "Riding_Idle"));
		rider.m_stamina = 100f;
		Hold(rider, true, 0.1f);
		Assert.Equal("Mounted_Riding_Idle_Lance", Playing(rider, "Riding_Idle"));
		Hold(rider, false, 0.02f);
		Hold(rider, true, 0.1f);
		Assert.Equal("Mounted_Lance_Lower", Playing(rider, "Riding_Idle"));
	}

	[Fact]
	public void OnFootTheLanceChargesAndStrikesEachTargetOnce()
	{
		Player player = Armed(World.SpawnPlayer());
		Assert.Equal("Lance_Charge", Playing(player, "Knife JumpAttack"));
		player.m_animator.SetInteger(s_statei, 6);
		World.Frame(player);
		Assert.Equal("Lance_Charge_Shield", Playing(player, "Knife JumpAttack"));

		Assert.True(player.StartAttack(null, true));
		Character first = Creature(Tip(player));
		World.Frame(player);
		World.Frame(player);
		// The lance's 60 by LanceChargeDamage 0.5 and the skill factor, pushed ahead and to its side.
		Assert.InRange(first.m_health, 100f - 18.01f, 100f - 11.99f);
		Vector3 push = first.GetVelocity();
		Assert.True(push.x > 0f && push.z > push.x);
		// After the hit frame, a creature newly placed at the tip is expected to take no charge
		// damage.
		player.m_currentAttack!.OnAttackTrigger();
		Character second = Creature(Tip(player));
		World.Frame(player);
		Assert.Equal(100f, second.m_health);

		// Unequipping the lance returns the animator to the game's own controller.
		player.m_rightItem = null;
		World.Frame(player);
		World.Frame(player);
		Assert.Same(World.PlayerController, player.m_animator.runtimeAnimatorController);
	}
}
