// Stand-in for the game's characters (assembly_valheim): health, ground, jump and pushback through a
// rigidbody, melee and missile attacks, stamina, skills, the player's controls and attachment to a
// saddle. Plain bodies written from OdinHorse's calls, not the game's simulation.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public interface IDoodadController
{
	void OnUseStop(Player player);
}

public sealed class Skills
{
	public enum SkillType
	{
		Swords,
		Knives,
		Clubs,
		Polearms,
		Axes,
		Bows,
		ElementalMagic,
		BloodMagic,
	}

	public readonly Dictionary<SkillType, float> m_levels = [];

	public void RaiseSkill(SkillType skill, float value) => m_levels[skill] = Mathf.Min(100f, GetLevel(skill) + value);

	public float GetLevel(SkillType skill) => m_levels.TryGetValue(skill, out float level) ? level : 0f;

	/// Between 0.4 and 0.6 untrained, narrowing to 1 at level 100.
	public float GetRandomSkillFactor(SkillType skill)
	{
		float factor = GetLevel(skill) / 100f;
		return UnityEngine.Random.Range(Mathf.Lerp(0.4f, 1f, factor), Mathf.Lerp(0.6f, 1f, factor));
	}
}

public class Character : MonoBehaviour
{
	public enum Faction
	{
		Players,
		ForestMonsters,
	}

	public static readonly int s_animatorTagSitting = Animator.StringToHash("sitting");
	private static readonly int s_animatorTagStagger = Animator.StringToHash("stagger");

	public Faction m_faction;
	public float m_health = 100f;
	public float m_jumpForce = 8f;
	public bool m_tamed;
	[NonSerialized]
	public bool m_groundContact = true;
	[NonSerialized]
	public ZNetView m_nview = null!;
	[NonSerialized]
	public Animator m_animator = null!;
	[NonSerialized]
	public ZSyncAnimation m_zanim = null!;
	[NonSerialized]
	public Rigidbody? m_body;
	[NonSerialized]
	public Vector3 m_lookDir = Vector3.forward;

	public virtual void Awake()
	{
		m_nview = GetComponent<ZNetView>();
		m_body = GetComponent<Rigidbody>();
		m_animator = GetComponentInChildren<Animator>();
		m_zanim = GetComponent<ZSyncAnimation>();
		m_nview.Register<HitData>("RPC_Damage", RPC_Damage);
	}

	public bool IsOnGround() => m_groundContact;

	public void Jump(bool force = false)
	{
		// This stub checks only ground contact. The game's Jump also refuses while the character
		// can't move and, for a player, uses stamina.
		if (!force && !IsOnGround() || m_body == null)
		{
			return;
		}

		m_body.velocity = new Vector3(m_body.velocity.x, m_jumpForce, m_body.velocity.z);
		m_groundContact = false;
	}

	public Vector3 GetVelocity() => m_body != null ? m_body.velocity : Vector3.zero;

	public bool IsTamed() => m_tamed;

	public Faction GetFaction() => IsTamed() ? Faction.Players : m_faction;

	public BaseAI? GetBaseAI() => GetComponent<BaseAI>();

	public void SetLookDir(Vector3 dir) => m_lookDir = dir.normalized;

	public Vector3 GetLookDir() => m_lookDir;

	/// Sends the hit to the machine that owns this character.
	public void Damage(HitData hit) => m_nview.InvokeRPC("RPC_Damage", hit);

	public void RPC_Damage(long sender, HitData hit)
	{
		if (!m_nview.IsOwner())
		{
			return;
		}

		// This stub subtracts the raw total and applies the push with no other checks. The game's
		// handler also weighs blocking, damage modifiers and stagger before health drops.
		m_health -= hit.GetTotalDamage();
		ApplyPushback(hit.m_dir, hit.m_pushForce);
	}

	public void ApplyPushback(Vector3 dir, float pushForce)
	{
		if (m_body != null)
		{
			m_body.velocity += dir * pushForce;
		}
	}

	public int GetNextOrCurrentAnimHash() => m_animator.IsInTransition(0)
		? m_animator.GetNextAnimatorStateInfo(0).tagHash
		: m_animator.GetCurrentAnimatorStateInfo(0).tagHash;

	public bool IsStaggering() => GetNextOrCurrentAnimHash() == s_animatorTagStagger;

	/// Not while staggering, nor while a sitting state plays.
	[MethodImpl(MethodImplOptions.NoInlining)]
	public bool CanMove() => !IsStaggering() && GetNextOrCurrentAnimHash() != s_animatorTagSitting;

	public virtual void RaiseSkill(Skills.SkillType skill, float value = 1f)
	{
	}
}

public class Humanoid : Character
{
	[NonSerialized]
	public ItemDrop.ItemData? m_rightItem;
	[NonSerialized]
	public ItemDrop.ItemData? m_hiddenRightItem;
	[NonSerialized]
	public VisEquipment m_visEquipment = null!;
	[NonSerialized]
	public Attack? m_currentAttack;
	[NonSerialized]
	public bool m_currentAttackIsSecondary;

	public override void Awake()
	{
		base.Awake();
		m_visEquipment = GetComponent<VisEquipment>();
	}

	public ItemDrop.ItemData? GetRightItem() => m_rightItem;

	public ItemDrop.ItemData? GetCurrentWeapon() => m_rightItem;

	public bool InAttack() => m_currentAttack != null;

	[MethodImpl(MethodImplOptions.NoInlining)]
	public Vector3 GetAimDir(Vector3 fromPoint) => GetLookDir();

	[MethodImpl(MethodImplOptions.NoInlining)]
	public bool StartAttack(Character? target, bool secondaryAttack)
	{
		ItemDrop.ItemData? weapon = GetCurrentWeapon();
		if (InAttack() || !CanMove() || weapon == null)
		{
			return false;
		}

		Attack attack = (secondaryAttack ? weapon.m_shared.m_secondaryAttack : weapon.m_shared.m_attack).Clone();
		if (!attack.Start(this, m_body, m_zanim, weapon))
		{
			return false;
		}

		m_currentAttack = attack;
		m_currentAttackIsSecondary = secondaryAttack;
		return true;
	}
}

public sealed class Player : Humanoid
{
	public static Player? m_localPlayer;

	public float m_autoPickupRange = 2f;
	public float m_stamina = 100f;
	[NonSerialized]
	public bool m_pvp;
	[NonSerialized]
	public bool m_attached;
	[NonSerialized]
	public Transform? m_attachPoint;
	[NonSerialized]
	public string m_attachAnimation = "";
	[NonSerialized]
	public bool m_attack, m_attackHold, m_secondaryAttack, m_secondaryAttackHold;
	[NonSerialized]
	public float m_attackDrawTime;
	public readonly Skills m_skills = new();
	public readonly List<ItemDrop.ItemData> m_inventory = [];
	private IDoodadController? m_doodadController;

	public override void Awake() => base.Awake();

	/// Starts the attack the controls asked for this frame.
	public void Update()
	{
		if (m_attack || m_secondaryAttack)
		{
			StartAttack(null, m_secondaryAttack);
		}
	}

	/// A seated player can't attack: the attack input is dropped while attached.
	public void SetControls(bool attack, bool attackHold, bool secondaryAttack, bool secondaryAttackHold, bool jump)
	{
		if (IsAttached())
		{
			attack = attackHold = secondaryAttack = secondaryAttackHold = false;
		}

		m_attack = attack;
		m_attackHold = attackHold;
		m_secondaryAttack = secondaryAttack;
		m_secondaryAttackHold = secondaryAttackHold;
		if (jump)
		{
			Jump();
		}
	}

	[MethodImpl(MethodImplOptions.NoInlining)]
	public bool IsAttached() => m_attached;

	public IDoodadController? GetDoodadController() => m_doodadController;

	public void AttachStart(Transform attachPoint, string attachAnimation, IDoodadController? controller)
	{
		m_attached = true;
		m_attachPoint = attachPoint;
		m_attachAnimation = attachAnimation;
		m_doodadController = controller;
		transform.position = attachPoint.position;
		transform.rotation = attachPoint.rotation;
		m_zanim.SetBool(attachAnimation, true);
	}

	public void AttachStop()
	{
		if (!m_attached)
		{
			return;
		}

		m_zanim.SetBool(m_attachAnimation, false);
		m_doodadController?.OnUseStop(this);
		m_attached = false;
		m_attachPoint = null;
		m_doodadController = null;
	}

	public bool IsPVPEnabled() => m_pvp;

	public void UseStamina(float value) => m_stamina = Mathf.Max(0f, m_stamina - value);

	public bool HaveStamina(float amount = 0f) => m_stamina > amount;

	public override void RaiseSkill(Skills.SkillType skill, float value = 1f) => m_skills.RaiseSkill(skill, value);

	public float GetRandomSkillFactor(Skills.SkillType skill) => m_skills.GetRandomSkillFactor(skill);

	/// Picks up the items lying within the pickup range.
	public void AutoPickup(float dt)
	{
		foreach (ItemDrop item in Resources.FindObjectsOfTypeAll<ItemDrop>())
		{
			if (item.gameObject.activeInHierarchy
				&& Vector3.Distance(item.transform.position, transform.position) <= m_autoPickupRange)
			{
				m_inventory.Add(item.m_itemData);
				Destroy(item.gameObject);
			}
		}
	}

	/// Draws while the attack is held on foot; a seated player can't draw.
	public void UpdateAttackBowDraw(ItemDrop.ItemData weapon, float dt)
	{
		if (!m_attackHold || IsAttached())
		{
			m_attackDrawTime = 0f;
			return;
		}

		m_attackDrawTime += dt;
	}
}

public sealed class Sadle : MonoBehaviour, IDoodadController
{
	private static readonly int s_user = "user".GetStableHashCode();

	public string m_attachAnimation = "attach_horse";
	public Transform m_attachPoint = null!;
	public float m_maxStamina = 100f;
	[NonSerialized]
	public float m_stamina;
	[NonSerialized]
	public Character m_character = null!;
	[NonSerialized]
	public ZNetView m_nview = null!;

	public void Awake()
	{
		m_character = GetComponentInParent<Character>();
		m_nview = GetComponentInParent<ZNetView>();
		m_stamina = m_maxStamina;
	}

	public Character GetCharacter() => m_character;

	public bool HaveStamina(float amount = 0f) => m_stamina > amount;

	public void UseStamina(float amount) => m_stamina = Mathf.Max(0f, m_stamina - amount);

	/// Seats the player; the rider is kept in the mount's ZDO.
	public void Interact(Player player)
	{
		m_nview.GetZDO().Set(s_user, player.m_nview.GetZDO().GetOwner());
		player.AttachStart(m_attachPoint, m_attachAnimation, this);
	}

	public void OnUseStop(Player player) => m_nview.GetZDO().Set(s_user, 0L);

	public bool HaveValidUser() => m_nview.GetZDO().GetLong(s_user) != 0;
}

public sealed class BaseAI : MonoBehaviour
{
	public bool m_aggravatable;

	public bool IsAggravatable() => m_aggravatable;

	public static bool IsEnemy(Character a, Character b) => a.GetFaction() != b.GetFaction();
}
