using System.Collections.Generic;
using System.Linq;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering;

namespace OdinHorse;

/// <summary>
/// Retargets bundled materials that use one of the swapped shaders onto the
/// game's own loaded instance of that shader. The instances are looked up by
/// name once ZNetScene wakes; a material whose shader the game hasn't loaded
/// keeps the bundled copy.
/// </summary>
internal static class GameShaders
{
	private static AssetBundle? s_bundle;
	private static ManualLogSource? s_logger;
	private static bool s_done;

	/// The shaders swapped for their game instances. An exact allowlist, not a
	/// name prefix.
	private static readonly HashSet<string> Swapped = new()
	{
		"Custom/Gradient Mapped Particle (Unlit)"
	};

	internal static void Init(AssetBundle bundle, ManualLogSource logger)
	{
		s_bundle = bundle;
		s_logger = logger;
	}

	private static void Fix()
	{
		// The swap runs once per session. It is skipped in headless runs, where the graphics
		// device is Null.
		if (s_done
			|| s_bundle == null
			|| SystemInfo.graphicsDeviceType == GraphicsDeviceType.Null)
		{
			return;
		}

		s_done = true;

		HashSet<Material> materials = [];
		foreach (GameObject prefab in s_bundle.LoadAllAssets<GameObject>())
		{
			foreach (Renderer renderer in prefab.GetComponentsInChildren<Renderer>(true))
			{
				foreach (Material mat in renderer.sharedMaterials)
				{
					materials.Add(mat);
				}

				// particle renderers carry a separate trail material
				if (renderer is ParticleSystemRenderer psr)
				{
					materials.Add(psr.trailMaterial);
				}
			}
		}

		// Only allowlisted shaders are kept. The null checks remove empty material slots and unset
		// trail materials.
		materials.RemoveWhere(m => m == null
			|| m.shader == null
			|| !Swapped.Contains(m.shader.name));
		if (materials.Count == 0)
		{
			s_logger?.LogInfo("GameShaders: no materials use the swapped shaders.");
			return;
		}

		// The bundle's own shader objects share the name with the game's, so they are excluded,
		// leaving only the game's instances to pick from.
		HashSet<Shader> used = new(materials.Select(m => m.shader));
		Dictionary<string, Shader> instances = [];
		foreach (Shader candidate in Resources.FindObjectsOfTypeAll<Shader>())
		{
			if (candidate != null
				&& Swapped.Contains(candidate.name)
				&& !used.Contains(candidate)
				&& !instances.ContainsKey(candidate.name))
			{
				// If the game has several instances of one name, the first one found wins.
				instances[candidate.name] = candidate;
			}
		}

		foreach (Material material in materials)
		{
			if (instances.TryGetValue(material.shader.name, out Shader instance))
			{
				material.shader = instance;
				s_logger?.LogInfo($"GameShaders: '{material.name}' now uses the game's '{instance.name}'.");
			}
			else
			{
				s_logger?.LogWarning($"Material '{material.name}': the game's '{material.shader.name}' isn't loaded; keeping the bundled copy.");
			}
		}
	}

	[HarmonyPatch(typeof(ZNetScene), nameof(ZNetScene.Awake))]
	private static class ZNetSceneAwakePatch
	{
		private static void Postfix()
		{
			Fix();
		}
	}
}
