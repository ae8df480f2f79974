// Stand-in for the game's networking and registries (assembly_valheim): ZDOs, network views with their
// RPCs, the prefab and item registries, synced animation. One process plays several machines: views
// that share one ZDO are copies of one object on different machines (m_peer), the ZDO's owner is the
// machine that simulates it, and an RPC runs on the copy it is sent to. Not the game: only what OdinHorse
// and the host side call.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public static class StringExtensionMethods
{
	/// A hash of the text that is the same on every machine and run.
	public static int GetStableHashCode(this string text)
	{
		unchecked
		{
			int hash = 17;
			foreach (char c in text)
			{
				hash = hash * 31 + c;
			}

			return hash;
		}
	}
}

/// The shared state of one networked object; bools are kept as ints.
public sealed class ZDO
{
	private readonly Dictionary<int, long> m_values = [];

	public long m_owner;

	public long GetOwner() => m_owner;

	public long GetLong(int hash, long defaultValue = 0) => m_values.TryGetValue(hash, out long value) ? value : defaultValue;

	public void Set(int hash, long value) => m_values[hash] = value;

	public int GetInt(int hash, int defaultValue = 0) => (int)GetLong(hash, defaultValue);

	public void Set(int hash, int value, bool okForNotOwner = false) => m_values[hash] = value;

	public bool GetBool(int hash, bool defaultValue = false) => GetInt(hash, defaultValue ? 1 : 0) != 0;

	public void Set(int hash, bool value) => Set(hash, value ? 1 : 0);
}

public sealed class ZNetView : MonoBehaviour
{
	public const long Everybody = 0;

	/// The machine this copy lives on; the host side sets it for a copy on another machine.
	[NonSerialized]
	public long m_peer = 1;

	/// Set by the host side before Awake for a copy of an object that exists elsewhere.
	[NonSerialized]
	public ZDO? m_zdo;

	private readonly Dictionary<int, Delegate> m_functions = [];

	public void Awake() => m_zdo ??= new ZDO { m_owner = m_peer };

	public bool IsValid() => m_zdo != null;

	public ZDO GetZDO() => m_zdo!;

	public bool IsOwner() => m_zdo != null && m_zdo.GetOwner() == m_peer;

	public void Register(string name, Action<long> function) => m_functions[name.GetStableHashCode()] = function;

	public void Register<T>(string name, Action<long, T> function) => m_functions[name.GetStableHashCode()] = function;

	public void Register<T, TU>(string name, Action<long, T, TU> function) => m_functions[name.GetStableHashCode()] = function;

	/// Runs the RPC on the owner's copy.
	public void InvokeRPC(string method, params object[] parameters) => InvokeRPC(m_zdo?.GetOwner() ?? m_peer, method, parameters);

	/// Runs the RPC on the copy of the target machine, or on every copy.
	public void InvokeRPC(long target, string method, params object[] parameters)
	{
		foreach (ZNetView copy in Resources.FindObjectsOfTypeAll<ZNetView>())
		{
			if (copy.m_zdo == m_zdo && m_zdo != null && (target == Everybody || copy.m_peer == target)
				&& copy.m_functions.TryGetValue(method.GetStableHashCode(), out Delegate function))
			{
				function.DynamicInvoke([m_peer, .. parameters]);
			}
		}
	}
}

public sealed class ZNetScene : MonoBehaviour
{
	public static ZNetScene? instance;
	public List<GameObject> m_prefabs = [];
	private readonly Dictionary<int, GameObject> m_namedPrefabs = [];

	public void Awake()
	{
		instance = this;
		foreach (GameObject prefab in m_prefabs)
		{
			m_namedPrefabs[prefab.name.GetStableHashCode()] = prefab;
		}
	}

	public GameObject? GetPrefab(string name) => m_namedPrefabs.TryGetValue(name.GetStableHashCode(), out GameObject prefab) ? prefab : null;
}

public sealed class ObjectDB : MonoBehaviour
{
	public static ObjectDB? instance;
	public List<GameObject> m_items = [];
	private readonly Dictionary<int, GameObject> m_itemByHash = [];

	public void Awake()
	{
		instance = this;
		foreach (GameObject item in m_items)
		{
			m_itemByHash[item.name.GetStableHashCode()] = item;
			item.GetComponent<ItemDrop>().m_itemData.m_dropPrefab = item;
		}
	}

	public GameObject? GetItemPrefab(int hash) => m_itemByHash.TryGetValue(hash, out GameObject item) ? item : null;

	public GameObject? GetItemPrefab(string name) => GetItemPrefab(name.GetStableHashCode());
}

/// Animation state shared over the network: triggers go to every copy, and the owner's bools are
/// mirrored into the ZDO at a salted key.
public sealed class ZSyncAnimation : MonoBehaviour
{
	private const int BoolSalt = 438569;
	private ZNetView m_nview = null!;
	private Animator m_animator = null!;

	public static int GetHash(string name) => Animator.StringToHash(name);

	public void Awake()
	{
		m_nview = GetComponent<ZNetView>();
		m_animator = GetComponentInChildren<Animator>();
		m_nview.Register<string>("SetTrigger", RPC_SetTrigger);
	}

	public void SetTrigger(string name) => m_nview.InvokeRPC(ZNetView.Everybody, "SetTrigger", name);

	public void RPC_SetTrigger(long sender, string name) => m_animator.SetTrigger(name);

	public void SetBool(string name, bool value)
	{
		int hash = GetHash(name);
		m_animator.SetBool(hash, value);
		if (m_nview.IsOwner())
		{
			m_nview.GetZDO().Set(BoolSalt + hash, value);
		}
	}
}

public sealed class FejdStartup : MonoBehaviour
{
	public static FejdStartup? instance;

	public void Awake() => instance = this;
}

public sealed class AudioMan : MonoBehaviour
{
	public static AudioMan? instance;
	public UnityEngine.Audio.AudioMixer m_masterMixer = null!;

	public void Awake() => instance = this;
}
