/*
 * Checks that per-mount seat settings read from a YAML file change how far a rider's melee swing
 * reaches, whether tames other than the horse can fight, and how far the rider picks items up.
 * Each test writes YAML to one temporary file and loads it through the plugin. It then builds a
 * rider on a mount named after the prefab being tested and swings at a creature placed straight
 * ahead.
 */
using System.IO;
using BepInEx.Logging;
using OdinHorse.Example;
using UnityEngine;
using Xunit;

namespace OdinHorse.Tests;

public sealed class MountSeatsTests(Game game) : GameTest(game)
{
	/// <summary>
	/// One temporary path shared by every test here; each load overwrites its contents.
	/// </summary>
	private static readonly string s_path = Path.GetTempFileName();

	private static void LoadSeats(string yml)
	{
		File.WriteAllText(s_path, yml);
		OdinHorsePlugin.LoadSeats(s_path, new ManualLogSource("test"));
	}

	// Whether a melee swing from the mount reaches a creature at the distance ahead.
	private static bool Reaches(string mount, float distance)
	{
		Player rider = World.SpawnPlayer();
		Sadle saddle = World.SpawnMount();
		// Renaming the mount's character to the clone name is what makes the seat lookup pick up
		// that entry.
		saddle.GetCharacter().name = mount + "(Clone)";
		World.Seat(rider, saddle);
		World.Frame(rider);
		Character target = Creature(rider.transform.position + rider.transform.forward * distance);
		new Attack { m_character = rider, m_weapon = World.Weapon("swing_longsword") }.DoMeleeAttack();
		// Any drop below 100 health counts as a hit.
		return target.m_health < 100f;
	}

	[Fact]
	public void SeatsFromTheFileSetReachAndLetOtherTamesFight()
	{
		LoadSeats("prisaren_OdinHorse:\n  MeleeReach: 1\nLox:\n  MeleeReach: 2\n  PickupReach: 1.5\n");
		// Base range 1.5 + MeleeReachBonus 0.5 + the seat's reach.
		Assert.True(Reaches("prisaren_OdinHorse", 2.9f));
		MountedAttacks.OtherTames.Value = true;
		// Lox gets 1.5 + 0.5 + 2 = 4.0, which covers 3.9.
		Assert.True(Reaches("Lox", 3.9f));
		// Wolf has no entry in the file, so it does not fight even at 1.8, inside the 2.0 base
		// range.
		Assert.False(Reaches("Wolf", 1.8f));
		MountedAttacks.OtherTames.Value = false;
		Assert.False(Reaches("Lox", 1.8f));

		MountedAttacks.OtherTames.Value = true;
		(Player rider, Sadle lox) = (World.SpawnPlayer(), World.SpawnMount());
		lox.GetCharacter().name = "Lox(Clone)";
		World.Seat(rider, lox);
		World.Frame(rider);
		GameObject item = new("Item");
		item.AddComponent<ItemDrop>();
		item.transform.position = rider.transform.position + Vector3.right * 4.4f;
		rider.AutoPickup(0.02f);
		// The setting is turned off before the assert, so a failure does not leave it on for later
		// tests; Unity's overloaded == reports the picked-up, destroyed item as null.
		MountedAttacks.OtherTames.Value = false;
		Assert.True(item == null);
	}

	[Fact]
	public void ABrokenFileLeavesTheBuiltInHorseSeat()
	{
		LoadSeats("prisaren_OdinHorse:\n  MeleeReach: 1\n");
		// The unknown key makes the whole file count as broken, which also drops the reach loaded
		// just before.
		LoadSeats("prisaren_OdinHorse:\n  Reach: 1\n");
		Assert.False(Reaches("prisaren_OdinHorse", 2.9f));
		LoadSeats("prisaren_OdinHorse: [1");
		Assert.False(Reaches("prisaren_OdinHorse", 2.9f));
		// 1.9 is still in range with the built-in seat, but 2.9 is not.
		Assert.True(Reaches("prisaren_OdinHorse", 1.9f));
		OdinHorsePlugin.LoadSeats("", new ManualLogSource("test"));
	}
}
