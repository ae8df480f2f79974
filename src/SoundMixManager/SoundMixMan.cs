using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Audio;
using Object = UnityEngine.Object;

namespace SoundMixManager;

/// <summary>
/// Routes AudioSources arriving in audio asset bundles through Valheim's
/// SFX mixer group, so the volume slider in the game's settings
/// controls mod audio as well as the game's own.
///
/// The routing runs when AudioMan wakes, i.e. once the game has initialized
/// its audio.
/// </summary>
[HarmonyPatch]
public static class SoundMixMan
{
	/// <summary>
	/// Registers an asset bundle that is already loaded.
	/// </summary>
	public static void PatchAssetBundle(AssetBundle assetBundle)
	{
		// Registering the same bundle twice is ignored, so it is only walked once.
		if (assetBundle != null && !Bundles.Contains(assetBundle))
		{
			Bundles.Add(assetBundle);
		}
	}

	public static void PatchAssetBundle(string assetBundleFileName, string folderName = "assets")
	{
		if (string.IsNullOrEmpty(assetBundleFileName))
		{
			return;
		}

		// An already loaded bundle is reused by name, since Unity refuses to load the same bundle
		// twice.
		AssetBundle bundle = Resources.FindObjectsOfTypeAll<AssetBundle>().FirstOrDefault(a => a.name == assetBundleFileName);
		if (bundle == null)
		{
			Assembly assembly = Assembly.GetExecutingAssembly();
			// The resource name is the assembly name, the folder and the file joined by dots, e.g.
			// "MyMod.assets.sounds" for folder "assets" and file "sounds".
			string assetResourcePath = assembly.GetName().Name + "." + folderName + "." + assetBundleFileName;
			try
			{
				// The stream is left open: the bundle reads its assets from it for as long as it is loaded.
				Stream stream = assembly.GetManifestResourceStream(assetResourcePath);
				if (stream != null)
				{
					bundle = AssetBundle.LoadFromStream(stream);
				}
			}
			catch
			{
			}
		}

		// A bundle that was neither found nor loaded is null here, and the overload ignores null.
		PatchAssetBundle(bundle);
	}

	private static readonly List<AssetBundle> Bundles = [];
	private static AudioMixerGroup? _sfxGroup;
	private static readonly Dictionary<Type, FieldInfo[]> FieldCache = [];
	private const int MaxFieldDepth = 4;

	private static AudioMixerGroup? ResolveSfxGroup(AudioMixer masterMixer)
	{
		if (_sfxGroup != null)
		{
			return _sfxGroup;
		}

		// The first group found is cached, so later calls skip the mixer search. The exact
		// case-insensitive "SFX" match is tried before the path searches.
		return masterMixer == null
			? null
			: _sfxGroup = masterMixer.FindMatchingGroups(string.Empty).FirstOrDefault(g => string.Equals(g.name, "SFX", StringComparison.OrdinalIgnoreCase))
			              ?? masterMixer.FindMatchingGroups("SFX").FirstOrDefault()
			              ?? masterMixer.FindMatchingGroups("Sfx").FirstOrDefault();
	}

	/// <summary>
	/// When the game's audio system comes up, route every AudioSource found in
	/// the collected bundles (and in the prefabs they reference) through the SFX
	/// mixer group.
	/// </summary>
	[HarmonyPostfix]
	[HarmonyPatch(typeof(AudioMan), "Awake")]
	private static void AudioMan_Awake_Postfix(AudioMan __instance)
	{
		if (Bundles.Count == 0 || __instance == null)
		{
			return;
		}

		AudioMixerGroup? group = ResolveSfxGroup(__instance.m_masterMixer);
		if (group == null)
		{
			Debug.LogWarning("[" + Assembly.GetExecutingAssembly().GetName().Name + "] SoundMixMan: Valheim's SFX mixer group was not found; mod sounds will ignore the volume slider.");
			return;
		}

		HashSet<GameObject> visited = [];
		Queue<GameObject> queue = new();
		int bundleRouted = 0;
		int referenceRouted = 0;

		foreach (AssetBundle? bundle in Bundles)
		{
			if (bundle == null)
			{
				continue;
			}

			// Bundle roots are always routed, even if they already have a mixer group. Prefabs
			// reached only by reference keep any group they already have.
			foreach (GameObject? root in bundle.LoadAllAssets<GameObject>())
			{
				// The visited set stops a prefab that several bundles or references share from
				// being walked twice, and stops reference cycles.
				if (root == null || !visited.Add(root))
				{
					continue;
				}

				foreach (AudioSource source in root.GetComponentsInChildren<AudioSource>(true))
				{
					source.outputAudioMixerGroup = group;
					bundleRouted++;
				}

				CollectReferences(root, queue);
			}
		}

		// Breadth-first over the prefabs the bundles reference. New references are queued while
		// the queue drains, so the chain is followed to any length.
		while (queue.Count > 0)
		{
			GameObject go = queue.Dequeue();
			if (go == null || !visited.Add(go))
			{
				continue;
			}

			foreach (AudioSource source in go.GetComponentsInChildren<AudioSource>(true))
			{
				// A referenced prefab may be one of the game's own with its own mixer routing, so
				// only sources with no group are set.
				if (source.outputAudioMixerGroup != null)
				{
					continue;
				}

				source.outputAudioMixerGroup = group;
				referenceRouted++;
			}

			CollectReferences(go, queue);
		}

		Debug.Log($"[{Assembly.GetExecutingAssembly().GetName().Name}] SoundMixMan: routed {bundleRouted} bundled and {referenceRouted} referenced AudioSource(s) to mixer group '{group.name}'.");
	}

	private static void CollectReferences(GameObject prefab, Queue<GameObject> queue)
	{
		foreach (Component component in prefab.GetComponentsInChildren<Component>(true))
		{
			// Transforms are skipped because they hold hierarchy links, not asset references.
			if (component == null || component is Transform)
			{
				continue;
			}

			CollectFromObject(component, component.GetType(), queue, 0);
		}
	}

	private static void CollectFromObject(object owner, Type type, Queue<GameObject> queue, int depth)
	{
		foreach (FieldInfo field in GetFields(type))
		{
			object? value;
			try
			{
				value = field.GetValue(owner);
			}
			catch
			{
				continue;
			}

			CollectFromValue(value, queue, depth);
		}
	}

	private static void CollectFromValue(object? value, Queue<GameObject> queue, int depth)
	{
		switch (value)
		{
			case null:
				return;
			case GameObject go:
				if (go != null)
				{
					queue.Enqueue(go);
				}

				return;
			case Component component:
				if (component != null)
				{
					queue.Enqueue(component.gameObject);
				}

				return;
			// This check comes after the GameObject and Component cases, so only other Unity
			// objects and strings stop here. A string is IEnumerable and would otherwise be walked
			// char by char.
			case Object or string:
				// other asset references (clips, sprites, materials, other bundles):
				// nothing to route, but don't recurse into them.
				return;
			case System.Collections.IEnumerable items:
				// Depth is counted over nested collections and plain serializable objects, so a
				// chain stops after MaxFieldDepth (4) levels. That also ends self-referencing
				// object graphs.
				if (depth < MaxFieldDepth)
				{
					foreach (object? item in items)
					{
						CollectFromValue(item, queue, depth + 1);
					}
				}

				return;
		}

		Type type = value.GetType();
		// Only [Serializable] plain classes and structs are walked, matching what Unity can store
		// in a prefab.
		if (depth >= MaxFieldDepth || type.IsPrimitive || type.IsEnum || !type.IsSerializable)
		{
			return;
		}

		CollectFromObject(value, type, queue, depth + 1);
	}

	/// <summary>
	/// Serializable fields of a type, walking up its base classes
	/// (cached per type).
	/// </summary>
	private static FieldInfo[] GetFields(Type type)
	{
		if (FieldCache.TryGetValue(type, out FieldInfo[]? cached))
		{
			return cached;
		}

		List<FieldInfo> fields = [];
		// The walk stops at MonoBehaviour, Component or object, so engine base fields are never
		// read.
		for (Type? current = type; current != null && current != typeof(MonoBehaviour) && current != typeof(Component) && current != typeof(object); current = current.BaseType)
		{
			foreach (FieldInfo field in current.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
			{
				if (field.IsNotSerialized)
				{
					continue;
				}

				Type valueType = field.FieldType;

				// cheap prescreen: a field whose declared type can never
				// lead anywhere (primitive / enum / string) is skipped
				// without a runtime type check.
				if (valueType.IsPrimitive || valueType.IsEnum || valueType == typeof(string) || valueType == typeof(decimal))
				{
					continue;
				}

				// non-private or [SerializeField] fields are always walked;
				// other private fields only when their type can hold references.
				bool annotated = !field.IsPrivate || field.GetCustomAttribute<SerializeField>() != null;
				if (!annotated && !typeof(Object).IsAssignableFrom(valueType) && !IsCollectionOrSerializable(valueType))
				{
					continue;
				}

				fields.Add(field);
			}
		}

		FieldInfo[] result = fields.ToArray();
		// The cache key is the concrete type, so each component type is reflected once per
		// session.
		FieldCache[type] = result;
		return result;
	}

	private static bool IsCollectionOrSerializable(Type type) => typeof(System.Collections.IEnumerable).IsAssignableFrom(type) || type.IsSerializable;
}
