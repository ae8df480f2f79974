// Stand-in for the Unity engine's graphics device types and audio mixer (UnityEngine.Rendering,
// UnityEngine.Audio). The mixer keeps its groups by path; nothing is mixed.
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.Rendering
{
	public enum GraphicsDeviceType
	{
		OpenGLCore = 17,
		Null = 4,
	}
}

namespace UnityEngine.Audio
{
	public sealed class AudioMixerGroup : Object
	{
		public string m_path = "";
	}

	public sealed class AudioMixer : Object
	{
		public readonly List<AudioMixerGroup> m_groups = [];

		/// The groups whose path ("Master/SFX") contains the sub path; every group for an empty one.
		public AudioMixerGroup[] FindMatchingGroups(string subPath) => m_groups.Where(g => g.m_path.Contains(subPath)).ToArray();
	}
}
