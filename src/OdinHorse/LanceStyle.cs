using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace OdinHorse;

/// <summary>
/// Material styles for a held item: one of several materials is put on the
/// item's renderers according to the holder's item variant, which is mirrored
/// into ZDO ints so every client shows the same style.
/// </summary>
internal sealed class LanceStyle : MonoBehaviour, IEquipmentVisual
{
	public Material[] m_materials = [];
	public Renderer[] m_renderers = [];
	[NonSerialized]
	public int m_applied = -1;

	public void Setup(int style)
	{
		// The style is recorded even when there are no materials, so the patch does not call Setup
		// again every frame.
		m_applied = style;
		if (m_materials.Length == 0)
		{
			return;
		}

		// Out-of-range styles are clamped, e.g. style 5 with 3 materials uses index 2, and -1 uses
		// index 0.
		Material material = m_materials[Mathf.Clamp(style, 0, m_materials.Length - 1)];
		foreach (Renderer renderer in m_renderers)
		{
			if (renderer != null)
			{
				renderer.sharedMaterial = material;
			}
		}
	}

	/// baseName followed by its numbered variants (baseName1, baseName2, ...)
	/// as long as the bundle contains them.
	internal static string[] Numbered(AssetBundle bundle, string baseName)
	{
		List<string> names = [baseName];
		// The count doubles as the next suffix: with "Mat", "Mat1" and "Mat2" in the bundle the
		// result has 3 names and the check stops at "Mat3".
		while (bundle.Contains($"{baseName}{names.Count}"))
		{
			names.Add($"{baseName}{names.Count}");
		}

		return names.ToArray();
	}

	/// Adds the style component to the prefab's 'attach' child, using the named
	/// materials from the bundle, and sets the item's variant count to match.
	internal static void AddTo(GameObject prefab, AssetBundle bundle, BepInEx.Logging.ManualLogSource logger,
		params string[] materialNames)
	{
		Transform? attach = prefab.transform.Find("attach");
		Material[] materials = materialNames.Select(n => bundle.LoadAsset<Material>(n)).ToArray();
		// Either a missing attach child or any missing material leaves the prefab unchanged, with
		// no partial styling.
		if (attach == null || materials.Any(m => m == null))
		{
			logger.LogWarning($"{prefab.name}: styles need an 'attach' child and the materials {string.Join(", ", materialNames)} in the bundle; it keeps one look.");
			return;
		}

		// the renderers that carry the first material; all MeshRenderers
		// as the fallback.
		Renderer[] baseRenderers = attach.GetComponentsInChildren<Renderer>(true)
			.Where(r => r.sharedMaterial == materials[0]).ToArray();
		if (baseRenderers.Length == 0)
		{
			baseRenderers = attach.GetComponentsInChildren<MeshRenderer>(true).Cast<Renderer>().ToArray();
		}

		LanceStyle style = attach.gameObject.AddComponent<LanceStyle>();
		style.m_materials = materials;
		style.m_renderers = baseRenderers;

		ItemDrop.ItemData.SharedData data = prefab.GetComponent<ItemDrop>().m_itemData.m_shared;
		if (data.m_icons.Length < materials.Length)
		{
			logger.LogWarning($"{prefab.name}: {materials.Length} styles but {data.m_icons.Length} icon(s); render the " +
				"style icons with the Mounted Attack Baker.");
		}

		// The variant count equals the material count, so a chosen variant indexes a material
		// directly.
		data.m_variants = materials.Length;
	}

	/// The owner mirrors the variants of its right-hand and right-back items
	/// into ZDO ints; every client then applies the mirrored style to the
	/// matching item instances.
	[HarmonyPatch(typeof(VisEquipment), nameof(VisEquipment.UpdateEquipmentVisuals))]
	private static class RightHandStylePatch
	{
		private static readonly int s_rightVariant = "OdinHorse_RightItemVariant".GetStableHashCode();
		private static readonly int s_rightBackVariant = "OdinHorse_RightBackItemVariant".GetStableHashCode();

		private static void Postfix(VisEquipment __instance)
		{
			ZNetView? zNetView = __instance.m_nViewOverride != null ? __instance.m_nViewOverride : __instance.m_nview;
			if (zNetView == null || !zNetView.IsValid())
			{
				return;
			}

			ZDO zdo = zNetView.GetZDO();
			// Only the owner writes the ZDO, and only when a value changed, which avoids a ZDO
			// revision every update.
			if (zNetView.IsOwner() && __instance.GetComponent<Humanoid>() is { } humanoid)
			{
				int right = humanoid.m_rightItem?.m_variant ?? 0;
				int rightBack = humanoid.m_hiddenRightItem?.m_variant ?? 0;
				if (zdo.GetInt(s_rightVariant) != right)
				{
					zdo.Set(s_rightVariant, right);
				}

				if (zdo.GetInt(s_rightBackVariant) != rightBack)
				{
					zdo.Set(s_rightBackVariant, rightBack);
				}
			}

			// Every client, the owner included, reads back the ZDO value, so all clients show the
			// same style. An unset key reads as 0, the first style.
			Apply(__instance.m_rightItemInstance, zdo.GetInt(s_rightVariant));
			Apply(__instance.m_rightBackItemInstance, zdo.GetInt(s_rightBackVariant));
		}

		private static void Apply(GameObject? instance, int style)
		{
			if (instance != null
				&& instance.GetComponent<LanceStyle>() is { } lance
				&& lance.m_applied != style)
			{
				lance.Setup(style);
			}
		}
	}
}
