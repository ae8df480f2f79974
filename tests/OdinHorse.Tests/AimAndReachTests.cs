/*
 * Seats a rider and checks what riding changes about aim and reach. The first test expects three
 * things: bow, throw and melee aim clamped around the saddle, a one-handed spine turn that stays
 * the same frame after frame, and head look and foot IK off while seated. The second expects
 * longer melee reach and a wider pickup range for one call each, and damage scaled down for both
 * rider and mount.
 */
using System;
using OdinHorse.Example;
using UnityEngine;
using Xunit;

namespace OdinHorse.Tests;

public sealed class AimAndReachTests(Game game) : GameTest(game)
{
	private static void Near(Vector3 expected, Vector3 actual) => Assert.True(Vector3.Angle(expected, actual) < 0.1f, $"{expected} != {actual}");

	[Fact]
	public void AimIsClampedAroundTheSaddleAndThePoseDoesNotStack()
	{
		(Player rider, _) = Ride();
		// A look of (-1, 0, -1) points 135 degrees to the left, and the aim is expected back at
		// 100 degrees left.
		rider.SetLookDir(new Vector3(-1f, 0f, -1f));
		Vector3 clamped = Quaternion.Euler(0f, -100f, 0f) * Vector3.forward;
		Near(clamped, rider.GetAimDir(Vector3.zero));
		new Attack { m_character = rider, m_bowDraw = true }.GetProjectileSpawnPoint(out Vector3 spawn, out Vector3 aim);
		Near(clamped, aim);
		Assert.True(spawn == rider.m_animator.GetBoneTransform(HumanBodyBones.LeftHand)!.position + aim * 0.4f);
		// A spear_throw gets half of that side clamp, 50 degrees.
		new Attack { m_character = rider, m_attackAnimation = "spear_throw" }.GetProjectileSpawnPoint(out _, out aim);
		Near(Quaternion.Euler(0f, -50f, 0f) * Vector3.forward, aim);
		// With the look pitched 80 degrees down, the melee direction is expected at 45 degrees
		// down.
		rider.SetLookDir(Quaternion.Euler(80f, 0f, 0f) * Vector3.forward);
		new Attack { m_character = rider }.GetMeleeAttackDir(out _, out Vector3 melee);
		Near(Quaternion.Euler(45f, 0f, 0f) * Vector3.forward, melee);

		// A one-handed stance turns the spine by MeleeTurn of the look, frame after frame the same.
		rider.SetLookDir(Quaternion.Euler(0f, 60f, 0f) * Vector3.forward);
		rider.m_animator.SetInteger(Animator.StringToHash("statei"), 1);
		Transform hips = rider.m_animator.GetBoneTransform(HumanBodyBones.Hips)!;
		Transform chest = rider.m_animator.GetBoneTransform(HumanBodyBones.UpperChest)!;
		for (int frame = 0; frame < 60; ++frame)
		{
			World.Frame(rider);
			// Both checks expect a chest turn of 30 degrees, half of the 60 degree look, and
			// unchanged hips, so the pose does not add up from frame to frame.
			if (frame is 29 or 59)
			{
				Assert.Equal(30f, Vector3.Angle(Vector3.forward, chest.forward), 1);
				Assert.Equal(1.12f, hips.localPosition.y, 4);
			}
		}

		Assert.Equal(0f, rider.m_animator.m_lookAt.weight);
		Assert.Equal(0f, rider.m_animator.GetIKPositionWeight(AvatarIKGoal.LeftFoot));
		rider.AttachStop();
		World.Frame(rider);
		Assert.Equal(1f, rider.m_animator.GetIKPositionWeight(AvatarIKGoal.LeftFoot));
	}

	[Fact]
	public void RidingAddsReachAndScalesDamageTaken()
	{
		(Player rider, Sadle horse) = Ride();
		Vector3 at = rider.transform.position, ahead = rider.transform.forward;
		// The field's range is 1.5, so riding must add enough reach for the sword to land at 1.9
		// but not at 2.6.
		Character near = Creature(at + ahead * 1.9f), far = Creature(at + ahead * 2.6f);
		Attack attack = new() { m_character = rider, m_weapon = World.Weapon("swing_longsword") };
		attack.DoMeleeAttack();
		Assert.Equal((80f, 100f), (near.m_health, far.m_health));
		attack.m_weapon = World.Weapon(attack.m_attackAnimation = "knife_slash", Skills.SkillType.Knives);
		attack.DoMeleeAttack();
		Assert.Equal(80f, far.m_health);
		Assert.Equal(1.5f, attack.m_attackRange);
		new GameObject("Unspawned").AddComponent<Character>().transform.position = at + ahead;
		// The Character added here has no ZNetView, so the attack throws on it, yet the range is
		// still expected back at 1.5.
		Assert.ThrowsAny<Exception>(attack.DoMeleeAttack);
		Assert.Equal(1.5f, attack.m_attackRange);

		GameObject item = new("Item");
		// At 2.9 the item lies beyond the field's 2, so its pickup shows that riding widened the
		// range for that call only.
		item.AddComponent<ItemDrop>().transform.position = rider.transform.position + Vector3.right * 2.9f;
		rider.AutoPickup(0.02f);
		Assert.True(item == null);
		Assert.Equal(2f, rider.m_autoPickupRange);

		HitData Hit() => new() { m_damage = { m_slash = 10f } };
		rider.Damage(Hit());
		horse.GetCharacter().Damage(Hit());
		// While seated, 10 slash costs 8 (100 to 92); after dismounting, the full 10 takes both
		// rider and horse from 92 to 82.
		Assert.Equal((92f, 92f), (rider.m_health, horse.GetCharacter().m_health));
		rider.AttachStop();
		World.Frame(rider);
		rider.Damage(Hit());
		horse.GetCharacter().Damage(Hit());
		Assert.Equal((82f, 82f), (rider.m_health, horse.GetCharacter().m_health));
	}
}
