// The host side's part: what BepInEx, the game and the engine's frame do around the mod. It creates the
// plugin as BepInEx does, wakes the game's managers, spawns players and horses (a copy on another
// machine shares the original's ZDO), and runs a frame in the game's order.
using System;
using System.Linq;
using System.Reflection;
using BepInEx;
using UnityEngine;
using UnityEngine.Audio;

namespace OdinHorse.Example;

public static class World
{
	public static readonly int RideLox = Animator.StringToHash("Base Layer.RideLox");
	public static readonly int AttackState = Animator.StringToHash("Base Layer.Attack");

	// The game's player controller: its clips, parameters and state tags.
	public static readonly RuntimeAnimatorController PlayerController = new()
	{
		name = "player",
		m_clips = new[] { "Attack1", "Attack2", "Attack3", "Bow Aim Idle 01", "Knife JumpAttack", "Riding_Idle", "Riding_Walk", "Riding_Canter", "Block idle" }
			.Select(n => new AnimationClip { name = n }).ToArray(),
		m_parameters = new (string, AnimatorControllerParameterType)[]
		{
			("attach_lox", AnimatorControllerParameterType.Bool), ("attach_horse", AnimatorControllerParameterType.Bool),
			("blocking", AnimatorControllerParameterType.Bool), ("bow_aim", AnimatorControllerParameterType.Bool),
			("statei", AnimatorControllerParameterType.Int), ("swing_longsword", AnimatorControllerParameterType.Trigger),
		}.Select(p => new AnimatorControllerParameter { name = p.Item1, type = p.Item2 }).ToArray(),
		m_stateTags =
		{
			[Animator.StringToHash("Base Layer.RideLox")] = Animator.StringToHash("sitting"),
			[Animator.StringToHash("Base Layer.RideHorse")] = Animator.StringToHash("sitting"),
			[AttackState] = Animator.StringToHash("attack"),
		},
		m_defaultState = Animator.StringToHash("Base Layer.Movement"),
	};

	private static readonly (string bone, string parent, Vector3 at)[] Skeleton =
	[
		("Hips", "", new(0f, 1f, 0f)), ("Spine", "Hips", new(0f, 0.2f, 0f)), ("Chest", "Spine", new(0f, 0.2f, 0f)),
		("UpperChest", "Chest", new(0f, 0.2f, 0f)), ("Head", "UpperChest", new(0f, 0.3f, 0f)),
		("LeftUpperArm", "UpperChest", new(-0.2f, 0.15f, 0f)), ("LeftHand", "LeftUpperArm", new(-0.5f, 0f, 0f)),
		("RightUpperArm", "UpperChest", new(0.2f, 0.15f, 0f)), ("RightHand", "RightUpperArm", new(0.5f, 0f, 0f)),
		("LeftUpperLeg", "Hips", new(-0.1f, 0f, 0f)), ("LeftLowerLeg", "LeftUpperLeg", new(0f, -0.45f, 0f)), ("LeftFoot", "LeftLowerLeg", new(0f, -0.45f, 0f)),
		("RightUpperLeg", "Hips", new(0.1f, 0f, 0f)), ("RightLowerLeg", "RightUpperLeg", new(0f, -0.45f, 0f)), ("RightFoot", "RightLowerLeg", new(0f, -0.45f, 0f)),
	];

	/// BepInEx's part: finds the plugin class, puts it on its manager object, and wakes it.
	public static BaseUnityPlugin Start()
	{
		Placeholder.Build();
		Type type = typeof(OdinHorsePlugin).Assembly.GetTypes().Single(t => t.GetCustomAttribute<BepInPlugin>() != null);
		GameObject manager = new("BepInEx_Manager");
		BaseUnityPlugin plugin = (BaseUnityPlugin)manager.AddComponent(type);
		Wake(manager);
		return plugin;
	}

	/// The game's start: the main menu, the item and prefab registries.
	public static void WakeGame()
	{
		// The game's own loaded instance of the shader that the bundle carries a copy of.
		_ = new Shader { name = Placeholder.SwappedShader };
		Wake(new GameObject("FejdStartup"), typeof(FejdStartup));
		Wake(new GameObject("ObjectDB"), typeof(ObjectDB));
		Wake(new GameObject("ZNetScene"), typeof(ZNetScene));
	}

	/// The game's audio manager, with a master mixer holding the given groups ("Master/SFX", ...).
	public static AudioMan WakeAudio(params string[] groupPaths)
	{
		AudioMixer mixer = new() { name = "Master" };
		mixer.m_groups.AddRange(groupPaths.Select(p => new AudioMixerGroup { name = p.Split('/').Last(), m_path = p }));
		GameObject go = new("AudioMan");
		go.AddComponent<AudioMan>().m_masterMixer = mixer;
		return Wake(go).GetComponent<AudioMan>();
	}

	/// Calls Awake on the object's components (adding the given ones first), as the engine does.
	public static GameObject Wake(GameObject go, params Type[] add)
	{
		foreach (Type type in add)
		{
			go.AddComponent(type);
		}

		foreach (Component component in go.GetComponentsInChildren<Component>(true))
		{
			component.GetType().GetMethod("Awake", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.Invoke(component, null);
		}

		return go;
	}

	/// A player on the given machine; with a ZDO, the copy of that player on another machine.
	public static Player SpawnPlayer(long peer = 1, ZDO? zdo = null)
	{
		GameObject go = new("Player") { layer = LayerMask.NameToLayer("character") };
		ZNetView view = go.AddComponent<ZNetView>();
		view.m_peer = peer;
		view.m_zdo = zdo;
		go.AddComponent<Rigidbody>();
		go.AddComponent<Collider>().center = Vector3.up;
		go.AddComponent<ZSyncAnimation>();
		go.AddComponent<Player>();
		VisEquipment equipment = go.AddComponent<VisEquipment>();
		GameObject visual = Placeholder.Child(go, "Visual", Vector3.zero);
		visual.AddComponent<Animator>().runtimeAnimatorController = PlayerController;
		visual.AddComponent<CharacterAnimEvent>();
		foreach ((string bone, string parent, Vector3 at) in Skeleton)
		{
			Placeholder.Child(parent == "" ? visual : visual.GetComponentsInChildren<Transform>().First(t => t.name == parent).gameObject, bone, at);
		}

		equipment.m_rightHand = visual.GetComponentsInChildren<Transform>().First(t => t.name == "RightHand");
		GameObject cape = Placeholder.Child(go, "Cape", Vector3.up);
		cape.AddComponent<MeshRenderer>();
		cape.AddComponent<Cloth>();
		Wake(go);
		equipment.m_shoulderItemInstances.Add(cape);
		return go.GetComponent<Player>();
	}

	/// A registered mount on the given machine; with a ZDO, the copy of that mount on another machine.
	public static Sadle SpawnMount(long peer = 1, ZDO? zdo = null, string prefab = "prisaren_OdinHorse")
	{
		GameObject mount = UnityEngine.Object.Instantiate(ZNetScene.instance!.GetPrefab(prefab)!);
		ZNetView view = mount.GetComponent<ZNetView>();
		view.m_peer = peer;
		view.m_zdo = zdo;
		return Wake(mount).GetComponentInChildren<Sadle>();
	}

	/// Seats the player; the attach animation takes the animator to the ride state.
	public static void Seat(Player player, Sadle saddle)
	{
		saddle.Interact(player);
		player.m_animator.Play(RideLox, 0);
	}

	/// A copy of the registered item, as the player equips it.
	public static ItemDrop.ItemData Item(string prefab) => ObjectDB.instance!.GetItemPrefab(prefab)!.GetComponent<ItemDrop>().m_itemData.Clone();

	public static ItemDrop.ItemData Weapon(string animation, Skills.SkillType skill = Skills.SkillType.Swords) => new()
	{
		m_shared = new() { m_skillType = skill, m_damages = new() { m_slash = 20f }, m_attack = new() { m_attackAnimation = animation } },
	};

	/// One frame in the game's order: update, animator, equipment, late update.
	public static void Frame(Player player, float dt = 0.02f)
	{
		Time.deltaTime = dt;
		Time.time += dt;
		player.Update();
		player.m_animator.Update(dt);
		player.m_visEquipment.UpdateEquipmentVisuals();
		player.GetComponentInChildren<CharacterAnimEvent>().CustomLateUpdate(dt);
	}
}
