// Stand-in for the BepInEx mod loader: the plugin base class with its config file and logger, the plugin
// attribute and the config folder. Not the loader: the host side creates the plugin as the loader does
// (a component on a game object, then Awake). Config entries are kept in memory.
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
	[AttributeUsage(AttributeTargets.Class)]
	public sealed class BepInPlugin(string GUID, string Name, string Version) : Attribute
	{
		public string GUID { get; } = GUID;
		public string Name { get; } = Name;
		public string Version { get; } = Version;
	}

	public static class Paths
	{
		public static string ConfigPath { get; set; } = Path.Combine("BepInEx", "config");
	}

	public abstract class BaseUnityPlugin : MonoBehaviour
	{
		protected BaseUnityPlugin()
		{
			BepInPlugin info = GetType().GetCustomAttribute<BepInPlugin>();
			Logger = new ManualLogSource(info.Name);
			Config = new ConfigFile();
		}

		public ConfigFile Config { get; }

		protected ManualLogSource Logger { get; }
	}
}

namespace BepInEx.Configuration
{
	public sealed class ConfigFile
	{
		private readonly Dictionary<(string section, string key), object> m_entries = [];

		public bool ContainsKey(string section, string key) => m_entries.ContainsKey((section, key));

		public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
		{
			if (!m_entries.TryGetValue((section, key), out object entry))
			{
				m_entries[(section, key)] = entry = new ConfigEntry<T>(defaultValue);
			}

			return (ConfigEntry<T>)entry;
		}
	}

	public sealed class ConfigEntry<T>(T value)
	{
		public T Value { get; set; } = value;
	}
}

namespace BepInEx.Logging
{
	public sealed class ManualLogSource(string sourceName)
	{
		public string SourceName { get; } = sourceName;

		private void Log(string level, object data) => Console.WriteLine($"[{level,-7}:{SourceName,10}] {data}");

		public void LogInfo(object data) => Log("Info", data);

		public void LogWarning(object data) => Log("Warning", data);

		public void LogError(object data) => Log("Error", data);
	}
}
