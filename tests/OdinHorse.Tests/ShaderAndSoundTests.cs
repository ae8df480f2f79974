/*
 * Checks two steps that run when game singletons wake. Waking ZNetScene with a real graphics
 * device swaps shaders in the bundled lance materials for the game's loaded shader of the same
 * name, and only once. Waking AudioMan routes bundled sounds, and sounds reachable from the
 * lance's hit effect, to the SFX mixer group. Global state such as the graphics device type,
 * effect lists and bundle names is put back before each test ends.
 */
using System.Linq;
using OdinHorse.Example;
using SoundMixManager;
using UnityEngine;
using UnityEngine.Audio;
using UnityEngine.Rendering;
using Xunit;

namespace OdinHorse.Tests;

public sealed class ShaderAndSoundTests(Game game) : GameTest(game)
{
	[Fact]
	public void WakingZNetSceneSwapsBundledShadersForTheGamesOnceWithAGraphicsDevice()
	{
		Material[] materials = Resources.FindObjectsOfTypeAll<Material>().Where(m => m.name.StartsWith("vfx_lance_")).ToArray();
		// The start woke the game headless: nothing was swapped.
		Shader bundled = materials[0].shader;
		// The game's shader shares its name with the bundled one, so it is picked out as the one
		// that is not the bundled shader.
		Shader loaded = Resources.FindObjectsOfTypeAll<Shader>().Single(s => s.name == Placeholder.SwappedShader && s != bundled);
		Assert.All(materials, m => Assert.Same(bundled, m.shader));
		SystemInfo.graphicsDeviceType = GraphicsDeviceType.OpenGLCore;
		World.Wake(new GameObject("ZNetScene"), typeof(ZNetScene));
		Assert.All(materials, m => Assert.Same(loaded, m.shader));
		materials[0].shader = bundled;
		// The material is set back by hand and woken again, and it keeps the bundled shader, which
		// shows the swap runs only once.
		World.Wake(new GameObject("ZNetScene"), typeof(ZNetScene));
		// The device type is reset before the assert, so a failure cannot leave a graphics device
		// set for other tests.
		SystemInfo.graphicsDeviceType = GraphicsDeviceType.Null;
		Assert.Same(bundled, materials[0].shader);
	}

	[Fact]
	public void WakingAudioManRoutesBundledSoundsToTheSfxGroup()
	{
		AudioSource bundled = Resources.FindObjectsOfTypeAll<AudioSource>().Single(a => a.name == "vfx_lance_hit");
		// Prefabs the bundle's prefabs reach through their fields; one has a group of its own.
		AudioMixerGroup music = new() { name = "Music" };
		AudioSource loose = new GameObject("sfx_loose").AddComponent<AudioSource>();
		AudioSource grouped = new GameObject("sfx_grouped").AddComponent<AudioSource>();
		grouped.outputAudioMixerGroup = music;
		EffectList effect = ObjectDB.instance!.GetItemPrefab(MountedAttacks.LancePrefabNames[0])!.GetComponent<ItemDrop>().m_itemData.m_shared.m_hitEffect;
		effect.m_effectPrefabs = [bundled.gameObject, loose.gameObject, grouped.gameObject];

		// With no SFX group under the mixer, a message is logged and the bundled source is left
		// with no group.
		Assert.Contains("SFX mixer group was not found", Log(() => World.WakeAudio("Master")));
		Assert.Null(bundled.outputAudioMixerGroup);
		AudioMixerGroup sfx = World.WakeAudio("Master", "Master/SFX").m_masterMixer.FindMatchingGroups("SFX")[0];
		// The hit effect is cut back to the bundled sound after waking, so the extra objects do
		// not reach later tests.
		effect.m_effectPrefabs = [bundled.gameObject];
		// Sources with no group go to SFX, and one that already has a group keeps it.
		Assert.Equal([sfx, sfx, music], new[] { bundled, loose, grouped }.Select(a => a.outputAudioMixerGroup));

		// A bundle registered by name that isn't loaded yet comes from the mod's resources, and still
		// hands over its sounds when AudioMan wakes later.
		AssetBundle loaded = Resources.FindObjectsOfTypeAll<AssetBundle>().Single(b => b.name == "odinhorse");
		Object[] assets = loaded.LoadAllAssets<Object>();
		AudioSource fresh = new GameObject("sfx_fresh").AddComponent<AudioSource>();
		AssetBundle.Build("odinhorse", fresh.gameObject);
		// Renaming the loaded bundle makes the by-name lookup find the freshly built one instead.
		loaded.name = "odinhorse (loaded)";
		SoundMixMan.PatchAssetBundle("odinhorse");
		World.WakeAudio("Master", "Master/SFX");
		Object.Destroy(Resources.FindObjectsOfTypeAll<AssetBundle>().Single(b => b.name == "odinhorse"));
		loaded.name = "odinhorse";
		// The original bundle's name and assets are restored for the tests that follow.
		AssetBundle.Build("odinhorse", assets);
		Assert.Same(sfx, fresh.outputAudioMixerGroup);
	}
}
