// Stand-in for the game's items, attacks, hits, effects and equipment visuals (assembly_valheim), and the
// animation events that pose a character after the animator. Plain bodies written from OdinHorse's
// calls, not the game's.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

/// The game's hook on an equipped item's visual: it is given the item's variant.
public interface IEquipmentVisual
{
	void Setup(int style);
}

public sealed class ItemDrop : MonoBehaviour
{
	public ItemData m_itemData = new();

	[Serializable]
	public sealed class ItemData
	{
		public SharedData m_shared = new();
		public int m_variant;
		public float m_durability = 100f;
		[NonSerialized]
		public GameObject? m_dropPrefab;

		public ItemData Clone() => (ItemData)MemberwiseClone();

		public HitData.DamageTypes GetDamage() => m_shared.m_damages;

		public enum ItemType
		{
			OneHandedWeapon,
			Torch,
		}

		[Serializable]
		public sealed class SharedData
		{
			public ItemType m_itemType = ItemType.OneHandedWeapon;
			public Skills.SkillType m_skillType = Skills.SkillType.Swords;
			public Attack m_attack = new();
			public Attack m_secondaryAttack = new();
			public Sprite[] m_icons = [];
			public int m_variants;
			public bool m_useDurability;
			public float m_useDurabilityDrain = 1f;
			public int m_toolTier;
			public float m_backstabBonus = 1f;
			public bool m_dodgeable = true;
			public bool m_blockable = true;
			public float m_attackForce = 30f;
			public EffectList m_hitEffect = new();
			public HitData.DamageTypes m_damages;
		}
	}
}

public sealed class HitData
{
	public DamageTypes m_damage;
	public float m_pushForce;
	public float m_backstabBonus = 1f;
	public float m_staggerMultiplier = 1f;
	public bool m_dodgeable;
	public bool m_blockable;
	public short m_toolTier;
	public Skills.SkillType m_skill;
	public float m_skillRaiseAmount = 1f;
	public Vector3 m_point;
	public Vector3 m_dir;
	public HitType m_hitType;
	public Character? m_attacker;

	public enum HitType
	{
		Undefined,
		PlayerHit,
	}

	public struct DamageTypes
	{
		public float m_blunt;
		public float m_slash;
		public float m_pierce;

		public void Modify(float multiplier)
		{
			m_blunt *= multiplier;
			m_slash *= multiplier;
			m_pierce *= multiplier;
		}

		public float GetTotalDamage() => m_blunt + m_slash + m_pierce;
	}

	public void SetAttacker(Character attacker) => m_attacker = attacker;

	public void ApplyModifier(float multiplier) => m_damage.Modify(multiplier);

	public float GetTotalDamage() => m_damage.GetTotalDamage();
}

[Serializable]
public sealed class EffectList
{
	public GameObject[] m_effectPrefabs = [];

	/// <summary>
	/// This stub places every prefab at the offset position and ignores baseParent, scale and
	/// variant, which the game's list applies.
	/// </summary>
	public GameObject[] Create(Vector3 basePos, Quaternion baseRot, Transform? baseParent = null, float scale = 1f, int variant = -1, Vector3 offset = default) =>
		m_effectPrefabs.Select(prefab => UnityEngine.Object.Instantiate(prefab, basePos + offset, baseRot)).ToArray();
}

public static class Projectile
{
	/// The object hit through the collider: the character it belongs to, else its own.
	public static GameObject FindHitObject(Collider collider) =>
		collider.GetComponentInParent<Character>() is { } character ? character.gameObject : collider.gameObject;
}

[Serializable]
public sealed class Attack
{
	public string m_attackAnimation = "";
	public bool m_bowDraw;
	public string m_drawAnimationState = "";
	public bool m_useCharacterFacing = true;
	public float m_attackRange = 1.5f;
	public float m_attackAngle = 90f;
	public float m_staggerMultiplier = 1f;
	public float m_raiseSkillAmount = 1f;
	[NonSerialized]
	public Humanoid m_character = null!;
	[NonSerialized]
	public ItemDrop.ItemData? m_weapon;

	public Attack Clone() => (Attack)MemberwiseClone();

	[MethodImpl(MethodImplOptions.NoInlining)]
	public bool Start(Humanoid character, Rigidbody? body, ZSyncAnimation zanim, ItemDrop.ItemData weapon)
	{
		m_character = character;
		m_weapon = weapon;
		zanim.SetTrigger(m_attackAnimation);
		// This stub always returns true after setting the trigger, whereas the game's Attack.Start
		// can refuse, for instance when the character lacks the stamina for the attack.
		return true;
	}

	/// The animation's hit frame.
	public void OnAttackTrigger() => DoMeleeAttack();

	/// Hits the characters within range and angle of the attack direction.
	[MethodImpl(MethodImplOptions.NoInlining)]
	public void DoMeleeAttack()
	{
		GetMeleeAttackDir(out Transform origin, out Vector3 attackDir);
		foreach (Character target in Resources.FindObjectsOfTypeAll<Character>())
		{
			Vector3 toTarget = target.transform.position - origin.position;
			if (target != m_character && target.gameObject.activeInHierarchy && toTarget.magnitude <= m_attackRange
				&& Vector3.Angle(attackDir, toTarget) <= m_attackAngle / 2f)
			{
				HitData hit = new() { m_damage = m_weapon?.GetDamage() ?? default, m_dir = toTarget.normalized, m_point = target.transform.position };
				hit.SetAttacker(m_character);
				target.Damage(hit);
			}
		}
	}

	[MethodImpl(MethodImplOptions.NoInlining)]
	public void GetMeleeAttackDir(out Transform originJoint, out Vector3 attackDir)
	{
		originJoint = m_character.transform;
		attackDir = m_character.transform.forward;
	}

	[MethodImpl(MethodImplOptions.NoInlining)]
	public void GetProjectileSpawnPoint(out Vector3 spawnPoint, out Vector3 aimDir)
	{
		spawnPoint = m_character.transform.position + m_character.transform.up * 1.5f;
		aimDir = m_character.transform.forward;
	}
}

public sealed class VisEquipment : MonoBehaviour
{
	private static readonly int s_rightItem = "RightItem".GetStableHashCode();
	private static readonly int s_rightItemVariant = "RightItemVariant".GetStableHashCode();

	public Transform? m_rightHand;
	public ZNetView? m_nViewOverride;
	[NonSerialized]
	public ZNetView m_nview = null!;
	[NonSerialized]
	public int m_rightItem;
	[NonSerialized]
	public GameObject? m_rightItemInstance;
	[NonSerialized]
	public GameObject? m_rightBackItemInstance;
	[NonSerialized]
	public List<GameObject> m_shoulderItemInstances = [];

	public void Awake() => m_nview = GetComponentInParent<ZNetView>();

	/// The owner writes its right item into the ZDO; every copy shows the item the ZDO names.
	public void UpdateEquipmentVisuals()
	{
		ZNetView view = m_nViewOverride != null ? m_nViewOverride : m_nview;
		ZDO zdo = view.GetZDO();
		if (view.IsOwner() && GetComponent<Humanoid>() is { } humanoid)
		{
			zdo.Set(s_rightItem, humanoid.m_rightItem?.m_dropPrefab?.name.GetStableHashCode() ?? 0);
			zdo.Set(s_rightItemVariant, humanoid.m_rightItem?.m_variant ?? 0);
		}

		int hash = zdo.GetInt(s_rightItem);
		if (hash == m_rightItem)
		{
			return;
		}

		m_rightItem = hash;
		Destroy(m_rightItemInstance);
		m_rightItemInstance = null;
		Transform? attach = ObjectDB.instance?.GetItemPrefab(hash)?.transform.Find("attach");
		if (attach != null)
		{
			m_rightItemInstance = Instantiate(attach.gameObject, m_rightHand != null ? m_rightHand : transform);
			foreach (IEquipmentVisual visual in m_rightItemInstance.GetComponentsInChildren<IEquipmentVisual>())
			{
				visual.Setup(zdo.GetInt(s_rightItemVariant));
			}
		}
	}
}

/// Runs after the animator each frame: head look and foot IK.
public sealed class CharacterAnimEvent : MonoBehaviour
{
	public Foot[] m_feets = [new(AvatarIKGoal.LeftFoot), new(AvatarIKGoal.RightFoot)];
	public float m_lookAtWeight = 0.5f;
	public float m_headLookWeight = 1f;
	public float m_eyeLookWeight;
	public float m_lookClamp = 0.5f;
	[NonSerialized]
	public Vector3 m_headLookDir;
	[NonSerialized]
	public Character m_character = null!;
	[NonSerialized]
	public Animator m_animator = null!;

	public sealed class Foot(AvatarIKGoal handle)
	{
		public AvatarIKGoal m_ikHandle = handle;
		public float m_ikWeight;
	}

	public void Awake()
	{
		m_character = GetComponentInParent<Character>();
		m_animator = GetComponent<Animator>();
	}

	public void CustomLateUpdate(float deltaTime)
	{
		UpdateLookat();
		UpdateFootIK();
	}

	[MethodImpl(MethodImplOptions.NoInlining)]
	public void UpdateLookat()
	{
		m_headLookDir = m_character.GetLookDir();
		m_animator.SetLookAtWeight(m_lookAtWeight, 0f, m_headLookWeight, m_eyeLookWeight, m_lookClamp);
	}

	/// Feet reach for the ground while the character stands on it.
	[MethodImpl(MethodImplOptions.NoInlining)]
	public void UpdateFootIK()
	{
		foreach (Foot foot in m_feets)
		{
			foot.m_ikWeight = m_character.IsOnGround() ? 1f : 0f;
			m_animator.SetIKPositionWeight(foot.m_ikHandle, foot.m_ikWeight);
			m_animator.SetIKRotationWeight(foot.m_ikHandle, foot.m_ikWeight);
		}
	}
}
