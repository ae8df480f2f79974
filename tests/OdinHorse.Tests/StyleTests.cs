/*
 * Checks how lance variants map to materials, and how LanceStyle.AddTo handles items it cannot
 * fully style. A style sits on the lance's attach child, holding its renderers and one material
 * per variant. It sets the shown material for both the owning player and a second player reading
 * the owner's ZDO.
 */
using System.Linq;
using BepInEx.Logging;
using OdinHorse.Example;
using UnityEngine;
using Xunit;

namespace OdinHorse.Tests;

public sealed class StyleTests(Game game) : GameTest(game)
{
	private static readonly string s_lance = MountedAttacks.LancePrefabNames[0];

	[Fact]
	public void LancesAreStyledAndEveryCopyShowsTheOwnersVariant()
	{
		GameObject prefab = ObjectDB.instance!.GetItemPrefab(s_lance)!;
		LanceStyle style = prefab.transform.Find("attach")!.GetComponent<LanceStyle>();
		Assert.Equal([s_lance + "_mat", s_lance + "_mat1", s_lance + "_mat2"], style.m_materials.Select(m => m.name));
		Assert.Equal([prefab.transform.Find("attach")!.GetComponent<Renderer>()], style.m_renderers);
		// The item's variant count is the number of style materials, three here.
		Assert.Equal(3, prefab.GetComponent<ItemDrop>().m_itemData.m_shared.m_variants);

		Player owner = World.SpawnPlayer();
		Player copy = World.SpawnPlayer(2, owner.m_nview.GetZDO());
		owner.m_rightItem = World.Item(s_lance);
		// The right-hand item instance is what the style paints, for the owner and for the copy.
		Renderer Shown(Player player) => player.m_visEquipment.m_rightItemInstance!.GetComponent<Renderer>();
		// Variant 1 shows the second material, and variant 5, past the last one, shows the last.
		foreach ((int variant, string material) in new[] { (1, "_mat1"), (5, "_mat2") })
		{
			owner.m_rightItem.m_variant = variant;
			World.Frame(owner);
			World.Frame(copy);
			Assert.Equal([s_lance + material, s_lance + material], new[] { Shown(owner), Shown(copy) }.Select(r => r.sharedMaterial.name));
		}

		// An applied style is not put on again.
		Shown(copy).sharedMaterial = style.m_materials[0];
		World.Frame(copy);
		// The copy's material is not reset after a frame, so the style is put on only when the
		// variant changes, not every frame.
		Assert.Same(style.m_materials[0], Shown(copy).sharedMaterial);
	}

	[Fact]
	public void AddToKeepsOneLookWithoutAttachOrMaterialsAndWarnsOfMissingIcons()
	{
		AssetBundle bundle = Resources.FindObjectsOfTypeAll<AssetBundle>().Single(b => b.name == "odinhorse");
		ManualLogSource logger = new("test");
		GameObject item = new("Item");
		item.AddComponent<ItemDrop>();
		// An item with no attach child gets no style and a warning.
		Assert.Contains("keeps one look", Log(() => LanceStyle.AddTo(item, bundle, logger, s_lance + "_mat")));
		Placeholder.Child(item, "attach", Vector3.zero).AddComponent<MeshRenderer>();
		// The second material name is not found, which leaves a single look, so again no style is
		// added.
		Assert.Contains("keeps one look", Log(() => LanceStyle.AddTo(item, bundle, logger, s_lance + "_mat", "missing")));
		Assert.Null(item.GetComponentInChildren<LanceStyle>());

		Assert.Contains("2 styles but 0 icon(s)", Log(() => LanceStyle.AddTo(item, bundle, logger, s_lance + "_mat", s_lance + "_mat1")));
		// Two found materials with no icons still add a style, with a warning, and set the variant
		// count to 2.
		Assert.Single(item.GetComponentInChildren<LanceStyle>().m_renderers);
		Assert.Equal(2, item.GetComponent<ItemDrop>().m_itemData.m_shared.m_variants);
	}
}
