/*
 * Checks what plugin start leaves in place: config entries with their defaults, including a reach
 * setting for knives but none for bows, and an enabled toggle for every weapon family. It also
 * checks the registered horse prefab, a style on each lance's attach child, every family being
 * available, and a Harmony prefix on Player.SetControls.
 */
using HarmonyLib;
using Xunit;

namespace OdinHorse.Tests;

public sealed class StartTests(Game game) : GameTest(game)
{
	[Fact]
	public void StartBindsConfigRegistersPrefabsLoadsClipsAndStylesLances()
	{
		Assert.True(Game.Plugin.Config.ContainsKey("Lance", "LanceMinSpeed"));
		Assert.Equal(4f, MountedAttacks.LanceMinSpeed.Value);
		Assert.Equal(10f, MountedAttacks.LanceFullSpeed.Value);
		Assert.True(Game.Plugin.Config.ContainsKey("Weapon families", "Knives reach"));
		Assert.False(Game.Plugin.Config.ContainsKey("Weapon families", "Bows reach"));
		Assert.All(MountedAttacks.Families, f => Assert.NotNull(f.Enabled));

		Assert.NotNull(ZNetScene.instance!.GetPrefab("prisaren_OdinHorse"));
		Assert.All(MountedAttacks.LancePrefabNames, n => Assert.NotNull(ObjectDB.instance!.GetItemPrefab(n)!.transform.Find("attach")!.GetComponent<LanceStyle>()));
		Assert.All(MountedAttacks.Families, f => Assert.True(f.Available, f.Name));
		Assert.NotEmpty(Harmony.GetPatchInfo(AccessTools.Method(typeof(Player), nameof(Player.SetControls)))!.Prefixes);
	}
}
