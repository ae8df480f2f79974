// Stand-in for the Unity engine's object model (UnityEngine.CoreModule): objects that can be destroyed and
// found, game objects with components, and the transform hierarchy. Not the engine: only what OdinHorse,
// its start and the host side call. Unity messages (Awake, Update, ...) are called by the host side.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine;

public class Object
{
	private static readonly List<Object> s_live = [];
	private static int s_nextId;
	private readonly int m_id = ++s_nextId;
	private bool m_destroyed;

	public Object()
	{
		s_live.Add(this);
	}

	public virtual string name { get; set; } = "";

	public int GetInstanceID() => m_id;

	// A destroyed object compares equal to null, as in the engine.
	public static bool operator ==(Object? a, Object? b)
	{
		bool aNull = a is null || a.m_destroyed;
		bool bNull = b is null || b.m_destroyed;
		return aNull || bNull ? aNull && bNull : ReferenceEquals(a, b);
	}

	public static bool operator !=(Object? a, Object? b) => !(a == b);

	public override bool Equals(object? other) => ReferenceEquals(this, other);

	public override int GetHashCode() => m_id;

	public static void Destroy(Object? obj)
	{
		if (obj is null || obj.m_destroyed)
		{
			return;
		}

		// Destruction happens at once here, while Unity defers Destroy to the end of the frame. A
		// Transform passed on its own is marked destroyed yet stays in its object's component
		// list; Unity refuses to destroy a transform.
		obj.m_destroyed = true;
		s_live.Remove(obj);
		if (obj is GameObject go)
		{
			foreach (Transform child in go.transform.m_children.ToArray())
			{
				Destroy(child.gameObject);
			}

			foreach (Component component in go.m_components.ToArray())
			{
				Destroy(component);
			}

			go.transform.SetParent(null);
		}
		else if (obj is Component component && !(component is Transform))
		{
			component.gameObject.m_components.Remove(component);
		}
	}

	internal static IEnumerable<T> Live<T>() => s_live.OfType<T>().ToArray();

	/// Copies a game object with its children and components as the engine does: serialized fields
	/// (public or [SerializeField], not [NonSerialized]) are copied, and references into the copied
	/// hierarchy point at the copies.
	public static GameObject Instantiate(GameObject original, Transform? parent = null)
	{
		Dictionary<Object, Object> map = [];
		GameObject copy = CopyTree(original, parent, map);
		copy.name = original.name + "(Clone)";
		foreach (KeyValuePair<Object, Object> pair in map.Where(p => p.Key is Component && !(p.Key is Transform)).ToArray())
		{
			CopyFields(pair.Key, pair.Value, map);
		}

		return copy;
	}

	public static GameObject Instantiate(GameObject original, Vector3 position, Quaternion rotation)
	{
		GameObject copy = Instantiate(original);
		copy.transform.position = position;
		copy.transform.rotation = rotation;
		return copy;
	}

	private static GameObject CopyTree(GameObject source, Transform? parent, Dictionary<Object, Object> map)
	{
		GameObject copy = new(source.name) { layer = source.layer };
		copy.transform.SetParent(parent);
		copy.transform.localPosition = source.transform.localPosition;
		copy.transform.localRotation = source.transform.localRotation;
		map[source] = copy;
		map[source.transform] = copy.transform;
		foreach (Component component in source.m_components.Where(x => !(x is Transform)))
		{
			map[component] = copy.AddComponent(component.GetType());
		}

		foreach (Transform child in source.transform.m_children)
		{
			CopyTree(child.gameObject, copy.transform, map);
		}

		copy.SetActive(source.activeSelf);
		return copy;
	}

	private static void CopyFields(Object source, Object copy, Dictionary<Object, Object> map)
	{
		for (Type? type = source.GetType(); type != null && type != typeof(Component); type = type.BaseType)
		{
			foreach (FieldInfo field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
			{
				if (field.IsNotSerialized || field.IsInitOnly || !field.IsPublic && field.GetCustomAttribute<SerializeField>() == null)
				{
					continue;
				}

				field.SetValue(copy, Remap(field.GetValue(source), map));
			}
		}
	}

	private static object? Remap(object? value, Dictionary<Object, Object> map)
	{
		switch (value)
		{
			case Object obj:
				return map.TryGetValue(obj, out Object mapped) ? mapped : obj;
			case Array array when typeof(Object).IsAssignableFrom(array.GetType().GetElementType()):
				Array newArray = Array.CreateInstance(array.GetType().GetElementType()!, array.Length);
				for (int i = 0; i < array.Length; ++i)
				{
					newArray.SetValue(Remap(array.GetValue(i), map), i);
				}

				return newArray;
			case IList list when value.GetType().IsGenericType && typeof(Object).IsAssignableFrom(value.GetType().GetGenericArguments()[0]):
				IList newList = (IList)Activator.CreateInstance(value.GetType())!;
				foreach (object? item in list)
				{
					newList.Add(Remap(item, map));
				}

				return newList;
			// Anything else, including arrays of plain values and instances of serializable
			// classes, is copied by reference, so the clone shares it with the original. Unity
			// serializes such values and gives the clone its own copy.
			default:
				return value;
		}
	}
}

[AttributeUsage(AttributeTargets.Field)]
public sealed class SerializeField : Attribute
{
}

public static class Resources
{
	/// Every live object of the type, assets included.
	public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.Live<T>().ToArray();
}

public sealed class GameObject : Object
{
	internal readonly List<Component> m_components = [];
	private bool m_active = true;
	// A bundle's prefab is an asset, not in the scene: never active in the hierarchy.
	internal bool m_asset;

	public GameObject(string name = "GameObject")
	{
		this.name = name;
		transform = new Transform();
		transform.m_gameObject = this;
		m_components.Add(transform);
	}

	public Transform transform { get; }

	public int layer { get; set; }

	public bool activeSelf => m_active;

	public bool activeInHierarchy => m_active && (transform.parent == null ? !m_asset : transform.parent.gameObject.activeInHierarchy);

	public void SetActive(bool value) => m_active = value;

	public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

	public Component AddComponent(Type type)
	{
		Component component = (Component)Activator.CreateInstance(type)!;
		component.m_gameObject = this;
		m_components.Add(component);
		return component;
	}

	public T GetComponent<T>() => m_components.OfType<T>().FirstOrDefault();

	public Component? GetComponent(Type type) => m_components.FirstOrDefault(type.IsInstanceOfType);

	public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();

	public T[] GetComponentsInChildren<T>(bool includeInactive = false)
	{
		List<T> found = [];
		Collect(this, includeInactive, found);
		return found.ToArray();
	}

	public void GetComponentsInChildren<T>(List<T> results)
	{
		results.Clear();
		Collect(this, false, results);
	}

	public T GetComponentInParent<T>()
	{
		for (Transform? t = transform; t != null; t = t.parent)
		{
			if (t.gameObject.GetComponent<T>() is { } found)
			{
				return found;
			}
		}

		return default!;
	}

	private static void Collect<T>(GameObject go, bool includeInactive, List<T> found)
	{
		if (!includeInactive && !go.activeSelf)
		{
			return;
		}

		found.AddRange(go.m_components.OfType<T>());
		foreach (Transform child in go.transform.m_children)
		{
			Collect(child.gameObject, includeInactive, found);
		}
	}
}

public class Component : Object
{
	internal GameObject m_gameObject = null!;

	public GameObject gameObject => m_gameObject;

	public Transform transform => m_gameObject.transform;

	public override string name
	{
		get => m_gameObject.name;
		set => m_gameObject.name = value;
	}

	public T GetComponent<T>() => gameObject.GetComponent<T>();

	public Component? GetComponent(Type type) => gameObject.GetComponent(type);

	public T GetComponentInChildren<T>(bool includeInactive = false) => gameObject.GetComponentInChildren<T>(includeInactive);

	public T[] GetComponentsInChildren<T>(bool includeInactive = false) => gameObject.GetComponentsInChildren<T>(includeInactive);

	public void GetComponentsInChildren<T>(List<T> results) => gameObject.GetComponentsInChildren(results);

	public T GetComponentInParent<T>() => gameObject.GetComponentInParent<T>();
}

public class Behaviour : Component
{
	[SerializeField]
	private bool m_enabled = true;

	public bool enabled
	{
		get => m_enabled;
		set => m_enabled = value;
	}
}

public class MonoBehaviour : Behaviour
{
}

/// Position and rotation relative to the parent; world values are composed up the hierarchy.
/// Scale is not modelled.
public sealed class Transform : Component
{
	internal readonly List<Transform> m_children = [];

	public Transform? parent { get; private set; }

	public Vector3 localPosition { get; set; }

	public Quaternion localRotation { get; set; } = Quaternion.identity;

	/// <summary>
	/// The local position and rotation are kept, so the world position moves with the new parent;
	/// Unity's one-argument SetParent keeps the world position instead. CopyTree sets the local
	/// values right after calling it.
	/// </summary>
	public void SetParent(Transform? newParent)
	{
		parent?.m_children.Remove(this);
		parent = newParent;
		newParent?.m_children.Add(this);
	}

	public Vector3 position
	{
		get => parent == null ? localPosition : parent.position + parent.rotation * localPosition;
		set => localPosition = parent == null ? value : Quaternion.Inverse(parent.rotation) * (value - parent.position);
	}

	public Quaternion rotation
	{
		get => parent == null ? localRotation : parent.rotation * localRotation;
		set => localRotation = parent == null ? value : Quaternion.Inverse(parent.rotation) * value;
	}

	public Vector3 forward => rotation * Vector3.forward;

	public Vector3 right => rotation * Vector3.right;

	public Vector3 up => rotation * Vector3.up;

	public Vector3 InverseTransformDirection(Vector3 direction) => Quaternion.Inverse(rotation) * direction;

	/// A direct child by name.
	public Transform? Find(string name) => m_children.FirstOrDefault(c => c.name == name);
}
