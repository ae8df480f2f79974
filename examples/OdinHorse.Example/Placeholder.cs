// The host side's placeholder of the mod's asset bundle, art that can't be had here: blank prefabs,
// materials and clips under the names the mod loads, handed to the stand-in AssetBundle under the
// bundle's name.
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace OdinHorse.Example;

public static class Placeholder
{
	public const string SwappedShader = "Custom/Gradient Mapped Particle (Unlit)";
	public const float LanceLowerLength = 0.4f;
	/// <summary>
	/// Set by the first call, so a later Build returns at once instead of making a second set of
	/// prefabs, materials and clips and building the bundle again.
	/// </summary>
	private static bool s_built;

	public static void Build()
	{
		if (s_built)
		{
			return;
		}

		s_built = true;
		Shader bundled = new() { name = SwappedShader };
		Shader plain = new() { name = "Standard" };
		GameObject hit = new("vfx_lance_hit");
		ParticleSystemRenderer particles = hit.AddComponent<ParticleSystemRenderer>();
		particles.sharedMaterial = new Material(bundled) { name = "vfx_lance_glow" };
		particles.trailMaterial = new Material(bundled) { name = "vfx_lance_trail" };
		hit.AddComponent<AudioSource>();
		// The bundle holds the horse, the particle shader, the hit effect that all lances share,
		// its two materials and every clip, followed by each lance's prefab and materials. The
		// shader named Standard is not added itself; only the lance materials made from it are.
		List<Object> assets = [Horse(), bundled, hit, particles.sharedMaterial, particles.trailMaterial, .. Clips()];
		foreach (string lance in MountedAttacks.LancePrefabNames)
		{
			assets.AddRange(Lance(lance, plain, hit));
		}

		AssetBundle.Build("odinhorse", assets.ToArray());
	}

	public static GameObject Child(GameObject parent, string name, Vector3 localPosition)
	{
		GameObject child = new(name);
		child.transform.SetParent(parent.transform);
		child.transform.localPosition = localPosition;
		return child;
	}

	private static GameObject Horse()
	{
		GameObject horse = new("prisaren_OdinHorse") { layer = LayerMask.NameToLayer("character") };
		horse.AddComponent<ZNetView>();
		horse.AddComponent<Rigidbody>();
		Collider body = horse.AddComponent<Collider>();
		body.center = Vector3.up;
		body.size = new Vector3(1f, 1.5f, 2.5f);
		horse.AddComponent<Character>().m_tamed = true;
		GameObject saddle = Child(horse, "Saddle", new Vector3(0f, 1.5f, 0f));
		// The attach point sits 0.3 above the saddle, which sits 1.5 above the horse, so for an
		// unrotated horse at the origin it is at world height 1.8.
		saddle.AddComponent<Sadle>().m_attachPoint = Child(saddle, "attach_horse", new Vector3(0f, 0.3f, 0f)).transform;
		return horse;
	}

	private static IEnumerable<Object> Lance(string name, Shader shader, GameObject hitEffect)
	{
		GameObject lance = new(name);
		lance.AddComponent<ZNetView>();
		lance.AddComponent<ItemDrop>().m_itemData.m_shared = new()
		{
			m_skillType = Skills.SkillType.Polearms,
			m_icons = [new Sprite(), new Sprite(), new Sprite()],
			m_damages = new() { m_pierce = 60f },
			m_attack = new() { m_attackAnimation = "spear_poke" },
			m_secondaryAttack = new() { m_attackAnimation = "knife_secondary" },
			m_hitEffect = new() { m_effectPrefabs = [hitEffect] },
		};
		// A lance named L gets the materials L_mat, L_mat1 and L_mat2, which match the prefix the
		// plugin passes to LanceStyle.Numbered. Only L_mat goes on a renderer; the other two reach
		// the bundle only through the returned list.
		Material[] materials = new[] { "", "1", "2" }.Select(n => new Material(shader) { name = name + "_mat" + n }).ToArray();
		GameObject attach = Child(lance, "attach", Vector3.zero);
		attach.AddComponent<MeshRenderer>().sharedMaterial = materials[0];
		Child(attach, "tip", new Vector3(0f, 0f, 3f));
		return [lance, .. materials];
	}

	private static IEnumerable<AnimationClip> Clips()
	{
		string[] variants = ["1H", "Shield", "Bow", "TwoHanded", "Atgeir", "Battleaxe", "Crossbow", "DualWield", "Staff", "Greatsword", "MagicItem",
			"Feaster", "Scythe", "Plain", "Lance", "LanceCouched", "LanceShield", "LanceCouchedShield"];
		// A family clip has its spaces turned into underscores, so a clip named A B becomes
		// Mounted_A_B. The 18 variants times three gaits add 54 names such as
		// Mounted_Riding_Walk_Lance, and 14 fixed names follow.
		IEnumerable<string> names = MountedAttacks.Families.SelectMany(f => f.Clips).Select(c => "Mounted_" + c.Replace(" ", "_"))
			.Concat(from v in variants from r in new[] { "Riding_Idle", "Riding_Walk", "Riding_Canter" } select $"Mounted_{r}_{v}")
			.Concat(["Mounted_Block_idle", "Mounted_Sword_And_Shield_Idle", "Mounted_fight_idle", "Mounted_Block_Bow_Idle", "Mounted_Crossbow_Idle_Block",
				"Mounted_Knife_Idle_Block", "Mounted_Block_Idle_Staff", "Mounted_Lance_Block", "Mounted_Lance_Lower", "Mounted_Lance_Lower_Shield",
				"Mounted_Lance_Raise", "Mounted_Lance_Raise_Shield", "Lance_Charge", "Lance_Charge_Shield"]);
		// Distinct keeps one clip for a name that two sources give. Both Mounted_Lance_Lower names
		// get LanceLowerLength, and every other clip gets 1 second. The sequence is lazy and makes
		// new clip objects on each enumeration; Build enumerates it once.
		return names.Distinct().Select(n => new AnimationClip { name = n, length = n.StartsWith("Mounted_Lance_Lower") ? LanceLowerLength : 1f });
	}
}
