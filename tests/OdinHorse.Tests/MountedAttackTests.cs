/*
 * Drives a seated rider through single frames and checks the mounted animation override. The
 * override wraps the player's own controller and maps attack, idle and block clips to mounted
 * ones. It publishes its state on the rider's ZDO so other machines can follow it, and it is
 * removed when the rider dismounts. Each step depends on the one before it, because one rider and
 * its animator carry their state through the whole test.
 */
using System.Linq;
using OdinHorse.Example;
using UnityEngine;
using Xunit;

namespace OdinHorse.Tests;

public sealed class MountedAttackTests(Game game) : GameTest(game)
{
	private static readonly int s_statei = Animator.StringToHash("statei");

	[Fact]
	public void SeatedRiderAttacksThroughTheMountedOverride()
	{
		(Player rider, Sadle horse) = Ride();
		rider.m_rightItem = World.Weapon("swing_longsword");
		rider.m_animator.SetInteger(s_statei, 1);
		World.Frame(rider);
		ZDO zdo = rider.m_nview.GetZDO();
		// The ZDO records that mounted attacks are on, which seat is in use (the stable hash of
		// the prefab name) and which ride bool is in use.
		Assert.True(zdo.GetBool("OdinHorse_MountedAttacks".GetStableHashCode()));
		Assert.Equal("prisaren_OdinHorse".GetStableHashCode(), zdo.GetInt("OdinHorse_MountSeat".GetStableHashCode()));
		Assert.Equal(ZSyncAnimation.GetHash("attach_horse"), zdo.GetInt("OdinHorse_MountRide".GetStableHashCode()));
		// The override keeps the player's base controller underneath, so removing it gives back
		// exactly that controller.
		Assert.Same(World.PlayerController, ((AnimatorOverrideController)rider.m_animator.runtimeAnimatorController!).runtimeAnimatorController);
		Assert.Equal(["Mounted_Attack1_2", "Mounted_Riding_Idle_1H", "Mounted_Block_idle"], new[] { "Attack1", "Riding_Idle", "Block idle" }.Select(c => Playing(rider, c)));

		// Bow aim is entered from the ride state; the ride bool is held off while an attack plays.
		rider.m_animator.SetBool("bow_aim", true);
		World.Frame(rider);
		rider.m_animator.SetBool("bow_aim", false);
		// The bool is cleared right after the frame, so a bow-aim next state shows the transition
		// was taken during that frame.
		Assert.Equal(Animator.StringToHash("Base Layer.bow aim"), rider.m_animator.GetNextAnimatorStateInfo(0).fullPathHash);
		rider.m_animator.Play(World.AttackState);
		World.Frame(rider);
		// While the attack state plays, the ride bool is held false, and it comes back once the
		// ride state plays again.
		Assert.False(rider.m_animator.GetBool("attach_lox"));
		rider.m_animator.Play(World.RideLox);
		World.Frame(rider);
		Assert.True(rider.m_animator.GetBool("attach_lox"));

		// The attack input passes the attached check; the swing starts facing along the saddle.
		horse.GetCharacter().transform.rotation = Quaternion.Euler(0f, 40f, 0f);
		Controls(rider, attack: true);
		World.Frame(rider);
		Assert.True(rider.InAttack());
		Assert.True(rider.m_animator.GetBool("swing_longsword"));
		// The mount is turned 40 degrees, so matching the attach point shows the rider was turned
		// to the saddle rather than left at its old facing.
		Assert.True(rider.transform.rotation == horse.m_attachPoint.rotation);

		// Another mod's controller is replaced on the next synced trigger, which is set again.
		rider.m_animator.runtimeAnimatorController = new AnimatorOverrideController(World.PlayerController);
		rider.m_zanim.SetTrigger("swing_longsword");
		Assert.Equal("Mounted_Attack1_2", Playing(rider, "Attack1"));
		Assert.True(rider.m_animator.GetBool("swing_longsword"));

		// A seated bow draw runs as on foot.
		ItemDrop.ItemData bow = World.Weapon("bow_fire", Skills.SkillType.Bows);
		bow.m_shared.m_attack.m_drawAnimationState = "bow_aim";
		rider.m_attackHold = true;
		rider.UpdateAttackBowDraw(bow, 0.1f);
		// A draw time equal to the 0.1 step shows the draw advanced while seated.
		Assert.Equal(0.1f, rider.m_attackDrawTime);

		rider.AttachStop();
		World.Frame(rider);
		Assert.Same(World.PlayerController, rider.m_animator.runtimeAnimatorController);
	}

	[Fact]
	public void UnavailableFamiliesDropTheInputAndAnotherMachinesCopyFollowsTheZdo()
	{
		(Player rider, _) = Ride();
		foreach (string animation in new[] { "emote_wave", "swing_longsword" })
		{
			rider.m_rightItem = World.Weapon(animation);
			// The first family is switched off only around the input call and switched back on
			// before the assert, so no later check runs with it disabled.
			MountedAttacks.Families[0].Enabled!.Value = false;
			Controls(rider, attack: true);
			MountedAttacks.Families[0].Enabled!.Value = true;
			Assert.False(rider.m_attack);
		}

		// A second player bound to the same ZDO stands in for the rider as seen on another
		// machine; it learns the seat only from the ZDO.
		Player copy = World.SpawnPlayer(2, rider.m_nview.GetZDO());
		World.Frame(copy);
		Assert.Equal("Mounted_Riding_Idle_Plain", Playing(copy, "Riding_Idle"));
		rider.AttachStop();
		World.Frame(rider);
		// The rider's frame writes the dismount to the ZDO and the copy's frame then reads it, so
		// this order is needed.
		World.Frame(copy);
		Assert.Same(World.PlayerController, copy.m_animator.runtimeAnimatorController);
	}

	[Fact]
	public void CapeIsHiddenAndClothCalmedWhileRiding()
	{
		(Player rider, _) = Ride();
		Renderer cape = rider.m_visEquipment.m_shoulderItemInstances[0].GetComponent<Renderer>();
		Cloth cloth = rider.GetComponentInChildren<Cloth>();
		Assert.False(cape.enabled);
		// While riding, the cloth's normal 0.5 velocity scale is multiplied by 0.25, and
		// acceleration drops to 0.1; both return to 0.5 and 1 on dismount.
		Assert.Equal(0.5f * 0.25f, cloth.worldVelocityScale);
		Assert.Equal(0.1f, cloth.worldAccelerationScale);
		MountedAttacks.HideCape.Value = false;
		World.Frame(rider);
		MountedAttacks.HideCape.Value = true;
		// One frame with the setting off shows the cape again; the setting is put back first so
		// later frames run with it on.
		Assert.True(cape.enabled);
		World.Frame(rider);
		rider.AttachStop();
		World.Frame(rider);
		Assert.True(cape.enabled);
		Assert.Equal((0.5f, 1f), (cloth.worldVelocityScale, cloth.worldAccelerationScale));
	}
}
