/*
 * Starts the mod once BepInEx creates the plugin. Awake reads the asset bundle embedded in the
 * assembly; if the bundle cannot be loaded, it logs an error and stops, so no setting is bound and
 * no patch is applied. Otherwise it binds the settings, hands the bundle to GameShaders and
 * MountedAttacks, loads the seats file, gives each lance prefab its LanceStyle and patches the
 * bundle's sounds. It applies every Harmony patch in the assembly last. The static bundle is
 * shared with the two Awake prefixes, which add the bundle's networked prefabs and items to the
 * game's lists.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using SoundMixManager;
using UnityEngine;

namespace OdinHorse;

/// <summary>
/// The plugin BepInEx creates: loads the mod's asset bundle, binds the settings, joins the parts and
/// registers the horse and the lances with the game.
/// </summary>
[BepInPlugin(Guid, "OdinHorse", "1.0.0")]
public sealed class OdinHorsePlugin : BaseUnityPlugin
{
	internal const string Guid = "prisaren.OdinHorse";
	private const string BundleName = "odinhorse";

	/// <summary>
	/// Set only in Awake. Register dereferences it without a check, which holds because the patches
	/// that call Register are applied only after Awake has found the bundle non-null.
	/// </summary>
	private static AssetBundle? s_bundle;

	private void Awake()
	{
		// The bundle is embedded under the name SoundMixMan gives resources: assembly, folder, file. The
		// stream is left open: the bundle reads its assets from it for as long as it is loaded.
		Assembly assembly = Assembly.GetExecutingAssembly();
		// With an assembly named OdinHorse, the resource name is OdinHorse.assets.odinhorse.
		Stream stream = assembly.GetManifestResourceStream($"{assembly.GetName().Name}.assets.{BundleName}");
		s_bundle = AssetBundle.LoadFromStream(stream);

		if (s_bundle == null)
		{
			Logger.LogError($"The asset bundle '{BundleName}' could not be loaded; the horse and the lances are missing.");
			return;
		}

		BindConfig();
		GameShaders.Init(s_bundle, Logger);
		MountedAttacks.Init(s_bundle, Logger);
		MountedAttacks.Harmony = new Harmony(Guid);
		// The file is read from BepInEx's config folder under the name
		// prisaren.OdinHorse.seats.yml.
		LoadSeats(Path.Combine(Paths.ConfigPath, Guid + ".seats.yml"), Logger);
		foreach (string lance in MountedAttacks.LancePrefabNames)
		{
			// The pattern test rejects a C# null, and the != test uses the engine's equality,
			// which also treats a destroyed object as null. A lance name with no prefab is skipped
			// without a message.
			if (s_bundle.LoadAsset<GameObject>(lance) is { } prefab && prefab != null)
			{
				LanceStyle.AddTo(prefab, s_bundle, Logger, LanceStyle.Numbered(s_bundle, lance + "_mat"));
			}
		}

		SoundMixMan.PatchAssetBundle(BundleName);
		// PatchAll comes last, so the prefixes that register prefabs only take effect once the
		// bundle, the settings and the lance styles are in place.
		MountedAttacks.Harmony.PatchAll(assembly);
	}

	/// The mount seats file, when there is one. A broken file leaves the built-in horse seat alone.
	internal static void LoadSeats(string path, ManualLogSource logger)
	{
		try
		{
			// A missing file passes an empty text, the same text the catch passes after a failed
			// read or parse.
			MountedAttacks.SetSeats(File.Exists(path) ? File.ReadAllText(path) : "");
		}
		catch (Exception e)
		{
			logger.LogError($"{path}: {e.Message} Only the built-in horse seat is used.");
			MountedAttacks.SetSeats("");
		}
	}

	/// <summary>
	/// Each Bind names a section and a key of the plugin's config file and gives the default used
	/// when the file holds no value. The returned entry is stored in a static field that the other
	/// classes read.
	/// </summary>
	private void BindConfig()
	{
		HorseJump.Enabled = Config.Bind("Horse jump", "Enabled", true, "The rider's jump makes the horse jump.");
		HorseJump.JumpForce = Config.Bind("Horse jump", "JumpForce", 12f, "The horse's jump force, written just before each jump.");
		HorseJump.JumpStamina = Config.Bind("Horse jump", "JumpStamina", 20f, "Saddle stamina a jump costs.");

		const string attacks = "Mounted attacks";
		MountedAttacks.Enabled = Config.Bind(attacks, "Enabled", true, "The player's own weapons work from the saddle.");
		MountedAttacks.OtherTames = Config.Bind(attacks, "OtherTames", false, "Other tames with a seat in the mount seats file fight from the saddle too.");
		MountedAttacks.HideCape = Config.Bind(attacks, "HideCape", true, "Hides the cape and calms cloth while riding.");
		MountedAttacks.PlayerDamageTaken = Config.Bind(attacks, "PlayerDamageTaken", 0.8f, "Scale of the damage a mounted rider takes.");
		MountedAttacks.HorseDamageTaken = Config.Bind(attacks, "HorseDamageTaken", 0.8f, "Scale of the damage the ridden horse takes.");

		const string aim = "Aim";
		MountedAttacks.BowTurnLeft = Config.Bind(aim, "BowTurnLeft", 100f, "Degrees the aim may turn left of the saddle.");
		MountedAttacks.BowTurnRight = Config.Bind(aim, "BowTurnRight", 100f, "Degrees the aim may turn right of the saddle.");
		MountedAttacks.BowPitch = Config.Bind(aim, "BowPitch", 60f, "Degrees the aim may pitch up or down.");
		MountedAttacks.MeleeTurn = Config.Bind(aim, "MeleeTurn", 0.5f, "Share of the aim yaw the body turns with for melee.");
		MountedAttacks.ThrowTurn = Config.Bind(aim, "ThrowTurn", 0.5f, "Share of the aim yaw a spear throw turns by.");
		MountedAttacks.MeleeAimDown = Config.Bind(aim, "MeleeAimDown", 45f, "Degrees a melee attack may aim down.");
		MountedAttacks.MeleeAimUp = Config.Bind(aim, "MeleeAimUp", 30f, "Degrees a melee attack may aim up.");
		MountedAttacks.BodyTurnSpeed = Config.Bind(aim, "BodyTurnSpeed", 360f, "Degrees per second the rider turns toward the aim; 0 follows at once.");
		MountedAttacks.AimBlendTime = Config.Bind(aim, "AimBlendTime", 0.2f, "Seconds the aim twist takes to blend in or out.");

		const string lance = "Lance";
		MountedAttacks.LanceTurnLeft = Config.Bind(lance, "LanceTurnLeft", 30f, "Degrees a couched lance may turn left.");
		MountedAttacks.LanceTurnRight = Config.Bind(lance, "LanceTurnRight", 30f, "Degrees a couched lance may turn right.");
		MountedAttacks.LancePitch = Config.Bind(lance, "LancePitch", 20f, "Degrees a couched lance may pitch up or down.");
		MountedAttacks.LanceStaminaDrain = Config.Bind(lance, "LanceStaminaDrain", 5f, "Stamina per second while lowering or couched.");
		MountedAttacks.LanceHitInterval = Config.Bind(lance, "LanceHitInterval", 1f, "Seconds before a couched lance can hit the same target again.");
		MountedAttacks.LanceMinSpeed = Config.Bind(lance, "LanceMinSpeed", 4f, "Mount speed at which a couched lance starts to hit.");
		MountedAttacks.LanceFullSpeed = Config.Bind(lance, "LanceFullSpeed", 10f, "Mount speed at which a couched lance hits with full power.");
		MountedAttacks.LanceMaxPower = Config.Bind(lance, "LanceMaxPower", 1.5f, "Cap of the lance power.");
		MountedAttacks.LanceUnhorse = Config.Bind(lance, "LanceUnhorse", true, "A strong enough strike takes a PvP rider off its mount.");
		MountedAttacks.LanceUnhorsePower = Config.Bind(lance, "LanceUnhorsePower", 0.8f, "Lance power that unhorses.");
		MountedAttacks.LanceChargeDamage = Config.Bind(lance, "LanceChargeDamage", 0.5f, "Damage scale of the on-foot lance charge's contact hits.");
		MountedAttacks.LanceChargePush = Config.Bind(lance, "LanceChargePush", 1f, "Push scale of the on-foot lance charge's contact hits.");

		const string reach = "Reach";
		MountedAttacks.MeleeReachBonus = Config.Bind(reach, "MeleeReachBonus", 0.5f, "Extra melee reach while riding.");
		MountedAttacks.PickupReach = Config.Bind(reach, "PickupReach", 1f, "Extra pickup reach while riding.");

		// Each family gets one Enabled entry under Weapon families, keyed by its name. Melee
		// families alone get a second entry, keyed by the name plus reach, with the family's own
		// default; a non-melee family's Reach is left as it was.
		foreach (MountedAttacks.WeaponFamily family in MountedAttacks.Families)
		{
			family.Enabled = Config.Bind("Weapon families", family.Name, true, $"Mounted attacks with {family.Description}.");
			if (family.Melee)
			{
				family.Reach = Config.Bind("Weapon families", family.Name + " reach", family.DefaultReach, $"Extra reach of {family.Description} while riding.");
			}
		}
	}

	// Adds the bundle's prefabs to the game's registries before they index them.
	private static void Register(List<GameObject> registry, Func<GameObject, bool> fits)
	{
		// Scans every GameObject in the bundle on each call. The fits test chooses which ones the
		// list takes, and Contains keeps a prefab that is already in the list from being added
		// again.
		foreach (GameObject prefab in s_bundle!.LoadAllAssets<GameObject>())
		{
			if (fits(prefab) && !registry.Contains(prefab))
			{
				registry.Add(prefab);
			}
		}
	}

	[HarmonyPatch(typeof(ZNetScene), nameof(ZNetScene.Awake))]
	private static class ZNetSceneAwakePatch
	{
		/// <summary>
		/// ZNetScene takes every bundle prefab with a ZNetView, and ObjectDB takes every one with
		/// an ItemDrop. In the example bundle the horse and the lances join the first list, only
		/// the lances join the second, and the hit effect joins neither.
		/// </summary>
		private static void Prefix(ZNetScene __instance) => Register(__instance.m_prefabs, p => p.GetComponent<ZNetView>() != null);
	}

	[HarmonyPatch(typeof(ObjectDB), nameof(ObjectDB.Awake))]
	private static class ObjectDBAwakePatch
	{
		private static void Prefix(ObjectDB __instance) => Register(__instance.m_items, p => p.GetComponent<ItemDrop>() != null);
	}
}
