// Stand-in for the Unity engine's rendering, physics, cloth and asset bundle types (UnityEngine.CoreModule,
// PhysicsModule, ClothModule, AssetBundleModule). Nothing is drawn or simulated: renderers keep their
// materials, colliders their boxes for overlap queries, and a bundle is what the host side built under
// its name (the stand-in does not parse bundle files).
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine.Rendering;

namespace UnityEngine;

public sealed class Shader : Object
{
}

public sealed class Material : Object
{
	public Material(Shader shader)
	{
		this.shader = shader;
	}

	public Shader shader { get; set; }
}

public sealed class Sprite : Object
{
}

public class Renderer : Component
{
	[SerializeField]
	private Material[] m_materials = [];
	[SerializeField]
	private bool m_enabled = true;

	public bool enabled
	{
		get => m_enabled;
		set => m_enabled = value;
	}

	public Material sharedMaterial
	{
		get => m_materials.FirstOrDefault()!;
		set => m_materials = [value];
	}

	public Material[] sharedMaterials
	{
		get => m_materials.ToArray();
		set => m_materials = value.ToArray();
	}
}

public sealed class MeshRenderer : Renderer
{
}

public sealed class ParticleSystemRenderer : Renderer
{
	public Material? trailMaterial { get; set; }
}

public sealed class Cloth : Component
{
	public float worldVelocityScale { get; set; } = 0.5f;

	public float worldAccelerationScale { get; set; } = 1f;
}

public sealed class Rigidbody : Component
{
	public Vector3 velocity { get; set; }

	public Quaternion rotation
	{
		get => transform.rotation;
		set => transform.rotation = value;
	}
}

/// A box around the object's position, the engine's world bounds of any collider shape.
public class Collider : Component
{
	public Vector3 center;
	public Vector3 size = Vector3.one;
	public bool enabled = true;

	public Bounds bounds => new(transform.position + center, size);
}

public enum QueryTriggerInteraction
{
	UseGlobal,
}

public static class LayerMask
{
	// The project's layer names, given their numbers as the game names them.
	private static readonly List<string> s_layers = ["Default"];

	public static int NameToLayer(string name)
	{
		if (!s_layers.Contains(name))
		{
			s_layers.Add(name);
		}

		return s_layers.IndexOf(name);
	}

	public static int GetMask(params string[] names) => names.Aggregate(0, (mask, name) => mask | 1 << NameToLayer(name));
}

public static class Physics
{
	/// Colliders of the live, active objects on the mask's layers whose bounds come within the radius of
	/// the segment from point0 to point1.
	public static int OverlapCapsuleNonAlloc(Vector3 point0, Vector3 point1, float radius, Collider[] results, int layerMask,
		QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
	{
		int count = 0;
		foreach (Collider collider in Resources.FindObjectsOfTypeAll<Collider>())
		{
			if (count < results.Length && collider.enabled && collider.gameObject.activeInHierarchy
				&& (layerMask & 1 << collider.gameObject.layer) != 0 && SegmentDistance(collider.bounds, point0, point1) <= radius)
			{
				results[count++] = collider;
			}
		}

		return count;
	}

	// The distance from a box to a point on the segment is convex along it, so a ternary search finds
	// the nearest point.
	private static float SegmentDistance(Bounds bounds, Vector3 a, Vector3 b)
	{
		float lo = 0f, hi = 1f;
		for (int i = 0; i < 40; ++i)
		{
			float m1 = lo + (hi - lo) / 3f, m2 = hi - (hi - lo) / 3f;
			if (bounds.SqrDistance(Vector3.Lerp(a, b, m1)) <= bounds.SqrDistance(Vector3.Lerp(a, b, m2)))
			{
				hi = m2;
			}
			else
			{
				lo = m1;
			}
		}

		return (float)System.Math.Sqrt(bounds.SqrDistance(Vector3.Lerp(a, b, (lo + hi) / 2f)));
	}
}

public sealed class AssetBundle : Object
{
	// Host side: the contents of each bundle that can't be had here, by bundle name.
	private static readonly Dictionary<string, Object[]> s_built = [];
	private Object[] m_assets = [];
	private Stream m_stream = Stream.Null;

	public static void Build(string name, params Object[] assets)
	{
		foreach (GameObject prefab in assets.OfType<GameObject>())
		{
			prefab.m_asset = true;
		}

		s_built[name] = assets;
	}

	/// The stream holds the bundle's name; the bundle is what the host built under it. A bundle that
	/// is already loaded can't be loaded again. As in the engine, the bundle reads its assets from the
	/// stream, so the stream must stay open while the bundle is loaded.
	public static AssetBundle? LoadFromStream(Stream stream)
	{
		string name = new StreamReader(stream).ReadToEnd().Trim();
		if (!s_built.TryGetValue(name, out Object[] assets) || Resources.FindObjectsOfTypeAll<AssetBundle>().Any(b => b.name == name))
		{
			Debug.LogError($"Unable to load the asset bundle '{name}'.");
			return null;
		}

		return new AssetBundle { name = name, m_assets = assets, m_stream = stream };
	}

	public bool Contains(string name) => m_assets.Any(a => a.name == name);

	public T LoadAsset<T>(string name) where T : Object => Read().OfType<T>().FirstOrDefault(a => a.name == name)!;

	public T[] LoadAllAssets<T>() where T : Object => Read().OfType<T>().ToArray();

	private Object[] Read()
	{
		if (m_stream.CanRead)
		{
			return m_assets;
		}

		Debug.LogError($"The asset bundle '{name}' can't read its assets: its stream is closed.");
		return [];
	}
}

public static class Debug
{
	public static void Log(object message) => System.Console.WriteLine(message);

	public static void LogWarning(object message) => System.Console.WriteLine("Warning: " + message);

	public static void LogError(object message) => System.Console.WriteLine("Error: " + message);
}

public static class SystemInfo
{
	/// The host side sets the device; with none, as here, it is Null.
	public static GraphicsDeviceType graphicsDeviceType { get; set; } = GraphicsDeviceType.Null;
}

public class AudioSource : Behaviour
{
	public Audio.AudioMixerGroup? outputAudioMixerGroup { get; set; }
}
