/*
 * Sets up the test process once. A shared Game fixture loads the other mods' assemblies, points
 * the BepInEx config at a fresh temporary folder and starts the plugin. Every GameTest gets that
 * fixture, plus helpers that seat riders, spawn creatures, drive the controls, capture console
 * output and name the clip the animator plays. Tests run one at a time because they all share the
 * scene and the patches.
 */
using System;
using System.IO;
using BepInEx;
using OdinHorse.Example;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace OdinHorse.Tests;

/// The run's one start: the other mods' stand-ins are loaded first, then BepInEx creates the plugin
/// (patches are process-wide) and the game wakes.
public sealed class Game
{
	public readonly BaseUnityPlugin Plugin;

	public Game()
	{
		_ = typeof(DualWield.DualWield).Assembly;
		// A new temporary folder for each run, so config files from earlier runs are never read
		// back.
		Paths.ConfigPath = Directory.CreateTempSubdirectory().FullName;
		Plugin = World.Start();
		World.WakeGame();
	}
}

[CollectionDefinition("game")]
public sealed class GameCollection : ICollectionFixture<Game>;

[Collection("game")]
public abstract class GameTest(Game game) : IDisposable
{
	protected readonly Game Game = game;

	/// Clears the scene the test left.
	public void Dispose()
	{
		// FindObjectsOfTypeAll also returns inactive objects and assets, so only characters active
		// in the scene are destroyed.
		foreach (Character character in Resources.FindObjectsOfTypeAll<Character>())
		{
			if (character.gameObject.activeInHierarchy)
			{
				UnityEngine.Object.Destroy(character.gameObject);
			}
		}
	}

	protected static (Player rider, Sadle saddle) Ride(long peer = 1)
	{
		Player rider = World.SpawnPlayer(peer);
		Sadle saddle = World.SpawnMount();
		World.Seat(rider, saddle);
		World.Frame(rider);
		return (rider, saddle);
	}

	/// A creature of the faction at the position, woken on this machine.
	protected static Character Creature(Vector3 position, Character.Faction faction = Character.Faction.ForestMonsters)
	{
		GameObject go = new("Creature") { layer = LayerMask.NameToLayer("character") };
		go.transform.position = position;
		go.AddComponent<Collider>().size = new Vector3(0.5f, 0.5f, 0.5f);
		go.AddComponent<Rigidbody>();
		World.Wake(go, typeof(ZNetView), typeof(Character));
		go.GetComponent<Character>().m_faction = faction;
		return go.GetComponent<Character>();
	}

	protected static void Controls(Player player, bool attack = false, bool secondary = false, bool jump = false) =>
		player.SetControls(attack, attack, secondary, secondary, jump);

	protected static string Log(Action action)
	{
		TextWriter console = Console.Out;
		StringWriter log = new();
		Console.SetOut(log);
		try
		{
			action();
		}
		finally
		{
			Console.SetOut(console);
		}

		return log.ToString();
	}

	protected static AnimationClip GameClip(string name) => Array.Find(World.PlayerController.m_clips, c => c.name == name)!;

	/// <summary>
	/// Looks up the game clip in the override controller and gives the name of the clip that stands
	/// in for it.
	/// </summary>
	protected static string Playing(Player player, string gameClip) => ((AnimatorOverrideController)player.m_animator.runtimeAnimatorController!)[GameClip(gameClip)].name;
}
