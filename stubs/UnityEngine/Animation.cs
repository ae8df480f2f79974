// Stand-in for the Unity engine's animation module (UnityEngine.AnimationModule): controllers with their
// clips, parameters and state tags (built by the host side, as an artist builds them in the editor),
// override controllers, and an Animator that keeps parameters, the playing state of one layer, a
// cross-fade, and IK and look-at weights. Bones are the animator's child transforms named after
// HumanBodyBones. No clip is sampled.
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine;

public sealed class AnimationClip : Object
{
	public float length { get; set; } = 1f;
}

public enum AnimatorControllerParameterType
{
	Float = 1,
	Int = 3,
	Bool = 4,
	Trigger = 9,
}

public sealed class AnimatorControllerParameter
{
	public string name = "";
	public AnimatorControllerParameterType type;

	public int nameHash => Animator.StringToHash(name);
}

public class RuntimeAnimatorController : Object
{
	// Host side: what the controller asset holds.
	public AnimationClip[] m_clips = [];
	public AnimatorControllerParameter[] m_parameters = [];
	public Dictionary<int, int> m_stateTags = [];
	public int m_defaultState;

	public virtual AnimationClip[] animationClips => m_clips;
}

public sealed class AnimatorOverrideController : RuntimeAnimatorController
{
	private readonly Dictionary<AnimationClip, AnimationClip?> m_overrides = [];

	public AnimatorOverrideController(RuntimeAnimatorController controller)
	{
		runtimeAnimatorController = controller;
		m_parameters = controller.m_parameters;
		m_stateTags = controller.m_stateTags;
		m_defaultState = controller.m_defaultState;
	}

	public RuntimeAnimatorController runtimeAnimatorController { get; }

	public int overridesCount => runtimeAnimatorController.animationClips.Length;

	public override AnimationClip[] animationClips => runtimeAnimatorController.animationClips.Select(c => this[c]).ToArray();

	public AnimationClip this[AnimationClip original] => m_overrides.TryGetValue(original, out AnimationClip? clip) && clip != null ? clip : original;

	public void GetOverrides(List<KeyValuePair<AnimationClip, AnimationClip>> overrides)
	{
		overrides.Clear();
		foreach (AnimationClip clip in runtimeAnimatorController.animationClips)
		{
			overrides.Add(new KeyValuePair<AnimationClip, AnimationClip>(clip, m_overrides.TryGetValue(clip, out AnimationClip? o) ? o! : null!));
		}
	}

	public void ApplyOverrides(IList<KeyValuePair<AnimationClip, AnimationClip>> overrides)
	{
		foreach (KeyValuePair<AnimationClip, AnimationClip> pair in overrides)
		{
			m_overrides[pair.Key] = pair.Value;
		}
	}
}

public struct AnimatorStateInfo
{
	public int fullPathHash;
	public int tagHash;
	public float normalizedTime;
}

public enum HumanBodyBones
{
	Hips,
	LeftUpperLeg,
	RightUpperLeg,
	LeftLowerLeg,
	RightLowerLeg,
	LeftFoot,
	RightFoot,
	Spine,
	Chest,
	Head,
	LeftUpperArm,
	RightUpperArm,
	LeftHand,
	RightHand,
	UpperChest,
}

public enum AvatarIKGoal
{
	LeftFoot,
	RightFoot,
	LeftHand,
	RightHand,
}

public sealed class Animator : Behaviour
{
	private RuntimeAnimatorController? m_controller;
	private readonly Dictionary<int, float> m_values = [];
	private readonly Dictionary<AvatarIKGoal, (float position, float rotation)> m_ik = [];
	private int m_state;
	private float m_time;
	private int m_next;
	private float m_fade;
	private float m_fadeTime;

	/// The last look-at weights set (weight, body, head, eyes, clamp).
	public (float weight, float body, float head, float eyes, float clamp) m_lookAt;

	public static int StringToHash(string name)
	{
		unchecked
		{
			int hash = (int)2166136261;
			foreach (char c in name)
			{
				hash = (hash ^ c) * 16777619;
			}

			return hash;
		}
	}

	/// Setting a controller resets the parameters and the playing state, as in the engine.
	public RuntimeAnimatorController? runtimeAnimatorController
	{
		get => m_controller;
		set
		{
			m_controller = value;
			m_values.Clear();
			m_state = value?.m_defaultState ?? 0;
			m_time = 0f;
			m_next = 0;
		}
	}

	public AnimatorControllerParameter[] parameters => m_controller?.m_parameters.ToArray() ?? [];

	public int layerCount => m_controller != null ? 1 : 0;

	private bool Has(int hash, AnimatorControllerParameterType type) =>
		m_controller != null && m_controller.m_parameters.Any(p => p.nameHash == hash && p.type == type);

	private void SetValue(int hash, AnimatorControllerParameterType type, float value)
	{
		// A parameter the controller lacks, or one of another type, is dropped silently here;
		// Unity also ignores it but logs a warning.
		if (Has(hash, type))
		{
			m_values[hash] = value;
		}
	}

	private float Value(int hash) => m_values.TryGetValue(hash, out float value) ? value : 0f;

	public bool GetBool(int hash) => Value(hash) != 0f;

	public bool GetBool(string name) => GetBool(StringToHash(name));

	public void SetBool(int hash, bool value) => SetValue(hash, AnimatorControllerParameterType.Bool, value ? 1f : 0f);

	public void SetBool(string name, bool value) => SetBool(StringToHash(name), value);

	public float GetFloat(int hash) => Value(hash);

	public void SetFloat(int hash, float value) => SetValue(hash, AnimatorControllerParameterType.Float, value);

	public int GetInteger(int hash) => (int)Value(hash);

	public void SetInteger(int hash, int value) => SetValue(hash, AnimatorControllerParameterType.Int, value);

	/// <summary>
	/// The trigger stays set until the controller is replaced, since nothing in this stub consumes
	/// it; in Unity a transition that uses a trigger resets it.
	/// </summary>
	public void SetTrigger(string name) => SetValue(StringToHash(name), AnimatorControllerParameterType.Trigger, 1f);

	private AnimatorStateInfo Info(int state, float time) => new()
	{
		fullPathHash = state,
		tagHash = m_controller != null && m_controller.m_stateTags.TryGetValue(state, out int tag) ? tag : 0,
		normalizedTime = time,
	};

	/// <summary>
	/// The layer argument is ignored and only one layer is modelled. normalizedTime holds the
	/// seconds since the state began, not the fraction of the state's length that Unity reports.
	/// </summary>
	public AnimatorStateInfo GetCurrentAnimatorStateInfo(int layer) => Info(m_state, m_time);

	public AnimatorStateInfo GetNextAnimatorStateInfo(int layer) => m_next != 0 ? Info(m_next, m_fade) : default;

	public bool IsInTransition(int layer) => m_next != 0;

	public void Play(int stateHash, int layer = -1, float normalizedTime = 0f)
	{
		m_state = stateHash;
		m_time = normalizedTime;
		m_next = 0;
	}

	public void CrossFadeInFixedTime(int stateHash, float fixedTransitionDuration, int layer = -1)
	{
		m_next = stateHash;
		m_fade = 0f;
		m_fadeTime = fixedTransitionDuration;
	}

	/// Advances the playing state and the cross-fade; a finished fade makes the next state current.
	public void Update(float deltaTime)
	{
		m_time += deltaTime;
		if (m_next == 0)
		{
			return;
		}

		m_fade += deltaTime;
		if (m_fade >= m_fadeTime)
		{
			Play(m_next, 0, m_fade);
		}
	}

	public Transform? GetBoneTransform(HumanBodyBones bone) => GetComponentsInChildren<Transform>(true).FirstOrDefault(t => t.name == bone.ToString());

	public void SetIKPositionWeight(AvatarIKGoal goal, float value) => m_ik[goal] = (value, GetIKRotationWeight(goal));

	public void SetIKRotationWeight(AvatarIKGoal goal, float value) => m_ik[goal] = (GetIKPositionWeight(goal), value);

	public float GetIKPositionWeight(AvatarIKGoal goal) => m_ik.TryGetValue(goal, out var w) ? w.position : 0f;

	public float GetIKRotationWeight(AvatarIKGoal goal) => m_ik.TryGetValue(goal, out var w) ? w.rotation : 0f;

	public void SetLookAtWeight(float weight, float bodyWeight, float headWeight, float eyesWeight, float clampWeight) =>
		m_lookAt = (weight, bodyWeight, headWeight, eyesWeight, clampWeight);
}
