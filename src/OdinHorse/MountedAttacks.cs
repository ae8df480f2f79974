/*
 * Harmony patches on the player, attack, animation and damage code let a rider on a recognised
 * mount attack, block and aim without dismounting, and let a held lance be couched for hits that
 * grow with speed. Each frame, the Player.Update postfix runs Tick for every player copy. Tick
 * decides whether the player is mounted: the owner reads it from the saddle, and other machines
 * read it from ZDO flags. It keeps one Rider record per player in a weak table and swaps in cached
 * override controllers built from clips that Init loaded. After the animator has run, the
 * CustomLateUpdate postfix undoes last frame's bone writes, applies the seat pose and the spine
 * twist, and records what it wrote. The input, aim, reach and damage patches read IsRidingMount
 * and the static config entries. The fields s_seatedAttacker and s_drawingRider each hold a player
 * only for the span of one patched call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using JetBrains.Annotations;
using UnityEngine;

namespace OdinHorse;

/*
 * Lets the player's own weapons work from the saddle.
 *
 * While mounted, the rider's animator runs an override controller whose attack, block and ride clips are
 * replaced by mounted versions, chosen per weapon stance. A lance is carried raised or couched instead of
 * swung; a couched lance hits what its tip passes through, harder the faster the mount runs. While an
 * aim-carrying state plays, the spine twists toward the look direction within the configured limits.
 */
internal static class MountedAttacks
{
	// This horse asset.
	private const string HorsePrefabName = "prisaren_OdinHorse";

	/// <summary>
	/// Fixed-time crossfade in seconds that Tick uses to enter bow aim or a block from the ride
	/// state, and to send an attack or block that is fading toward Movement back to the ride state.
	/// </summary>
	private const float ReturnToRideFade = 0.2f;
	/// <summary>
	/// Added to an animator bool's hash to form the ZDO key from which Tick rereads that bool when
	/// it hands a held ride bool back.
	/// </summary>
	private const int ZSyncSalt = 438569;
	/// <summary>
	/// Rate at which a remote rider's aim follows the synced look: blend = 1 - exp(-12 * dt), so at
	/// 60 fps about 0.18 of the remaining gap closes each frame.
	/// </summary>
	private const float AimSmoothing = 12f;
	/// <summary>
	/// Rate at which the tracked chest yaw follows the shoulders: 1 - exp(-10 * dt), about 0.15 of
	/// the gap per frame at 60 fps.
	/// </summary>
	private const float ChestYawSmoothing = 10f;
	/// <summary>
	/// Draw state that a bow-draw attack must name to get a mounted version; HasMountedAttack and
	/// the bow-draw patch compare against it.
	/// </summary>
	private const string BowDrawState = "bow_aim";
	/// <summary>
	/// Ride-pose suffix used when the weapon stance has no variant of its own, and the fallback
	/// when a variant's pose clip was not loaded.
	/// </summary>
	private const string PlainVariant = "Plain";
	/// <summary>
	/// Block clip for a lance carried with a shield; without a shield, BlockClipFor uses the
	/// raised-lance idle pose instead.
	/// </summary>
	private const string LanceBlockClip = "Mounted_Lance_Block";
	/// <summary>
	/// The lowering transition clip; LanceMoveTime takes its length as the duration of both the
	/// Lowering and Raising stages.
	/// </summary>
	private const string LanceLowerClip = "Mounted_Lance_Lower";
	private const string LanceRaiseClip = "Mounted_Lance_Raise";
	/// <summary>
	/// Multipliers applied once to each cloth's world velocity and acceleration scales while
	/// mounted, so the mount's motion moves capes much less; RestoreCloth puts the saved originals
	/// back.
	/// </summary>
	private const float MountedClothVelocity = 0.25f;
	private const float MountedClothAcceleration = 0.1f;
	/// <summary>
	/// Seconds between scans for cloth components; CalmCloth only changes cloth it has not already
	/// recorded.
	/// </summary>
	private const float ClothScanInterval = 1f;
	/// <summary>
	/// Distance ahead of the drawing or throwing hand, along the aim, at which mounted projectiles
	/// spawn.
	/// </summary>
	private const float MountedProjectileLead = 0.4f;

	/// <summary>
	/// Set only while StartAttack runs for a mounted player whose attack has a mounted version.
	/// CanMovePatch reads it, and the finalizer clears it even if the call throws.
	/// </summary>
	[CanBeNull] private static Player s_seatedAttacker;
	/// <summary>
	/// Set only while UpdateAttackBowDraw runs for a mounted player drawing a standard bow. During
	/// that call IsAttachedPatch reports the player as not attached; the finalizer clears the
	/// field.
	/// </summary>
	[CanBeNull] private static Player s_drawingRider;
	/// <summary>
	/// Harmony instance that CompatPatch uses for its late patch; while it is null, compatibility
	/// patching is skipped.
	/// </summary>
	[CanBeNull] internal static Harmony Harmony;
	[CanBeNull] private static ManualLogSource s_logger;
	/// <summary>
	/// Component type of an external bow pose driver, found by full name at startup; when it is
	/// present, PausePoseDriver disables that component on mounted riders.
	/// </summary>
	[CanBeNull] private static Type s_windstrideDriver;

	/// <summary>
	/// Clip that replaces the knife leap when a lance is held on foot; shield stances use
	/// Lance_Charge_Shield instead.
	/// </summary>
	internal const string ChargeClip = "Lance_Charge";
	/// <summary>
	/// Name of the game clip that GetFootOverride replaces.
	/// </summary>
	private const string KnifeLeapClip = "Knife JumpAttack";

	// A couched lance hits with a capsule from partway down the shaft to the tip; the mount and
	// the lance's own wielder are excluded.
	private const float LanceHitReach = 0.45f;
	/// <summary>
	/// Capsule radius in metres for couched hits; the on-foot charge uses 1.5 times this, 0.45.
	/// </summary>
	private const float LanceHitRadius = 0.3f;
	/// <summary>
	/// Layer mask for lance overlaps, built on the first strike; zero means it has not been built
	/// yet.
	/// </summary>
	private static int s_lanceMask;

	/// <summary>
	/// RPC registered on every player by PlayerAwakePatch; the lance owner invokes it on the
	/// victim, and the victim's owner runs Unhorse.
	/// </summary>
	private const string UnhorseRpc = "OdinHorse_Unhorse";
	/// <summary>
	/// Base unhorsing pushback, multiplied by the strike power capped at 2, so it is never more
	/// than 24.
	/// </summary>
	private const float UnhorsePush = 12f;

	/// <summary>
	/// Replaces the seat table with the one parsed from the text and increments the version, so
	/// every cached MountOf is recomputed on its next lookup. If no seat is defined under the
	/// horse's name, the built-in HorseSeat is added, so the horse always has a seat after this
	/// call.
	/// </summary>
	internal static void SetSeats(string yml)
	{
		Dictionary<string, MountSeat> seats = MountSeatsFile.Parse(yml);
		if (!seats.ContainsKey(HorsePrefabName)) {
			seats[HorsePrefabName] = HorseSeat();
		}

		s_seats = seats;
		++s_mountsVersion;
	}

	/// <summary>
	/// Built-in horse seat; fields left unset stay zero. ThighsDown, KneeBend, FeetOut and
	/// SeatHeight are nonzero, so Adjusts is true and ApplySeat runs for it.
	/// </summary>
	private static MountSeat HorseSeat() => new(HorsePrefabName)
		{ ThighsDown = 13.8f, KneeBend = 3.7f, FeetOut = -0.9f, SeatHeight = 0.12f };

	// Per-player sync through ZDO keys the owner writes.
	private static readonly int s_mountedKey = "OdinHorse_MountedAttacks".GetStableHashCode();
	private static readonly int s_mountSeatKey = "OdinHorse_MountSeat".GetStableHashCode();
	/// <summary>
	/// Hash of the mount's attach animation, or zero when there is none or it is attach_lox; it is
	/// read into RideParam when the rider mounts.
	/// </summary>
	private static readonly int s_mountRideKey = "OdinHorse_MountRide".GetStableHashCode();
	/// <summary>
	/// Full-path hash of the ride state to keep when the seat keeps the mount's own riding
	/// animation, otherwise zero.
	/// </summary>
	private static readonly int s_mountKeepKey = "OdinHorse_MountKeepRide".GetStableHashCode();

	/// <summary>
	/// The seat Tick last resolved for this player; null before its first tick or while not
	/// mounted. Used for the per-seat reach bonuses.
	/// </summary>
	[CanBeNull]
	private static MountSeat RiderSeat(Player player) => s_riders.TryGetValue(player, out Rider rider) ? rider.Seat : null;

	// Remote machines reconstruct the seat from the hash the owner broadcasts.
	[CanBeNull]
	private static MountSeat SeatByHash(int hash)
	{
		// Zero is what the owner writes when the mount has no seat.
		if (hash == 0) {
			return null;
		}

		// Linear scan; if two seat names share a hash, the first one found is returned.
		foreach (MountSeat seat in s_seats.Values) {
			if (seat.Hash == hash) {
				return seat;
			}
		}

		return null;
	}

	/// <summary>
	/// Per-saddle cache of whether the mount allows mounted combat and which seat applies. It is
	/// recomputed only when the global version has changed, which happens when a new seats file is
	/// loaded or OtherTames is toggled.
	/// </summary>
	private static MountOf MountInfo(Sadle sadle)
	{
		// Checked on every call, so changing the config entry at runtime invalidates every cached
		// saddle.
		if (OtherTames.Value != s_otherTames) {
			s_otherTames = OtherTames.Value;
			++s_mountsVersion;
		}

		MountOf mount = s_saddleMounts.GetOrCreateValue(sadle);
		if (mount.Version == s_mountsVersion) {
			return mount;
		}

		mount.Version = s_mountsVersion;
		Character character = sadle.GetCharacter();
		string name = character != null ? character.gameObject.name : "";
		// Picks the seat whose name is the longest substring of the mount object's name. For
		// example, with seats named Horse and prisaren_OdinHorse, an object named
		// prisaren_OdinHorse(Clone) gets the longer one.
		MountSeat seat = s_seats.Values.Where(s => name.Contains(s.Name)).OrderByDescending(s => s.Name.Length).FirstOrDefault();
		// The horse always allows combat; other mounts allow it only when OtherTames is on and a
		// seat matched. Here && binds tighter than ||.
		mount.Combat = name.Contains(HorsePrefabName) || s_otherTames && seat != null;
		// A mount that does not allow combat gets no seat, and RiddenMount rejects it.
		mount.Seat = mount.Combat ? seat : null;
		return mount;
	}

	/// <summary>
	/// Turns an attach animation name into the full-path hash of its ride state by removing the
	/// attach_ prefix and upper-casing the first letter, so attach_lox becomes Base Layer.RideLox.
	/// An empty name, or a bare attach_, falls back to RideLox.
	/// </summary>
	private static int RideStateFor(string attach)
	{
		string state = attach.StartsWith("attach_") ? attach.Substring(7) : attach;
		if (state.Length != 0) {
			return Animator.StringToHash("Base Layer.Ride" + char.ToUpperInvariant(state[0]) + state.Substring(1));
		}

		return s_rideLox;
	}

	[CanBeNull]
	private static string BlockClipFor(string vanillaClip)
	{
		// The first matching prefix wins, so the order of BlockFamilies matters; matching is
		// ordinal and case-sensitive, and null means the clip is not a block clip.
		foreach ((string prefix, string blockClip) in BlockFamilies) {
			if (vanillaClip.StartsWith(prefix, StringComparison.Ordinal)) {
				return blockClip;
			}
		}

		return null;
	}

	[CanBeNull]
	private static WeaponFamily Family(string name) => Families.FirstOrDefault(f => f.Name == name);

	/// <summary>
	/// Removes a trailing underscore-and-digits suffix, so Attack1_2 becomes Attack1 and Punchstep
	/// 1_0 becomes Punchstep 1; names without such a suffix are returned unchanged.
	/// </summary>
	private static string GameClipName(string projectName) => Regex.Replace(projectName, "_[0-9]+$", "");

	/// <summary>
	/// Adds the Mounted_ prefix and turns spaces into underscores, so Axe combo 2 becomes
	/// Mounted_Axe_combo_2.
	/// </summary>
	private static string MountedClipName(string projectName) => "Mounted_" + projectName.Replace(" ", "_");

	[CanBeNull]
	private static WeaponFamily FamilyOf(ItemDrop.ItemData weapon, Attack attack)
	{
		string animation = attack.m_attackAnimation ?? "";
		Skills.SkillType skill = weapon.m_shared.m_skillType;
		string name;
		if (animation.StartsWith("dual_knives")) {
			name = "Dual Knives";
		} else if (animation.StartsWith("knife")) {
			name = "Knives";
		} else if (animation.StartsWith("dualaxes")) {
			name = "Dual Axes";
		} else if (animation.StartsWith("greatsword")) {
			name = "Greatswords";
		} else if (animation.StartsWith("battleaxe")) {
			name = "Battleaxes";
		} else if (animation == "swing_sledge") {
			name = "Sledges";
		} else if (animation.StartsWith("atgeir")) {
			name = "Atgeirs";
		} else if (animation.StartsWith("unarmed")) {
			name = "Fists";
		} else if (animation == "swing_pickaxe") {
			name = "Pickaxes";
		} else if (animation == "scything" || animation.StartsWith("shovel")) {
			name = "Tools";
		} else if (animation == "throw_bomb") {
			name = "Bombs";
		} else if (skill == Skills.SkillType.BloodMagic) {
			name = "Blood Magic Staffs";
		} else if (skill == Skills.SkillType.ElementalMagic || animation.StartsWith("staff")) {
			name = "Elemental Staffs";
		} else if (animation == "bow_fire") {
			name = "Bows";
		} else if (animation == "crossbow_fire") {
			name = "Crossbows";
		} else if (animation.StartsWith("spear")) {
			name = "Spears";
		} else if (animation is "swing_longsword" or "sword_secondary" or "swing_axe" or "axe_secondary" or "mace_secondary") {
			name = weapon.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Torch ? "Torches"
				: skill == Skills.SkillType.Axes ? "Axes"
				: skill == Skills.SkillType.Clubs ? "Clubs"
				: skill == Skills.SkillType.Knives ? "Knives"
				: "Swords";
		} else {
			// Unrecognised animations get no family, so HasMountedAttack returns false for them.
			name = null;
		}

		return name != null ? Family(name) : null;
	}

	/// <summary>
	/// Adds each family's clips to ClipMap under their game name and marks a family available only
	/// if every one of its mounted clips is loaded. Family entries overwrite built-in entries with
	/// the same key; for example, the family clip Attack1_2 writes ClipMap[Attack1] =
	/// Mounted_Attack1_2, the same value as the built-in entry.
	/// </summary>
	private static void UpdateFamilies()
	{
		foreach (WeaponFamily family in Families) {
			foreach (string clip in family.Clips) {
				ClipMap[GameClipName(clip)] = MountedClipName(clip);
			}

			// All is true on an empty list, but every family declared below lists at least one
			// clip.
			family.Available = family.Clips.All(c => s_clips.ContainsKey(MountedClipName(c)));
		}
	}

	// Undoes last frame's pose writes where the animator left them standing, so the seat and aim
	// never stack up over frames.
	private static void RestoreAnimatedPose(Animator animator, Rider rider)
	{
		// If a bone still holds exactly what was written last frame, the animator did not pose it
		// this frame, so the saved animated value is put back. Otherwise the animator posed it
		// again, and that fresh value becomes the new baseline.
		for (int i = 0; i < PoseBones.Length; ++i) {
			Transform bone = animator.GetBoneTransform(PoseBones[i]);
			if (bone == null) {
				continue;
			}

			if (rider.Wrote && bone.localRotation == rider.WrittenLocal[i]) {
				bone.localRotation = rider.AnimatedLocal[i];
			} else {
				rider.AnimatedLocal[i] = bone.localRotation;
			}
		}

		Transform hips = animator.GetBoneTransform(HumanBodyBones.Hips);
		if (hips != null) {
			if (rider.Wrote && hips.localPosition == rider.WrittenHips) {
				hips.localPosition = rider.AnimatedHips;
			} else {
				rider.AnimatedHips = hips.localPosition;
			}
		}

		// Stays false until AimTwistPatch records its writes at the end of this pass.
		rider.Wrote = false;
	}

	/// <summary>
	/// Seat definitions by name, replaced as a whole by SetSeats. Until it runs, the table is empty
	/// and only the horse is a combat mount, with no seat.
	/// </summary>
	private static Dictionary<string, MountSeat> s_seats = new();
	/// <summary>
	/// Keyed weakly by saddle, so entries go away together with their saddles.
	/// </summary>
	private static readonly ConditionalWeakTable<Sadle, MountOf> s_saddleMounts = new();
	/// <summary>
	/// Animator bool for the default attach animation; it is a parameter hash, unlike the RideLox
	/// state hash on the next line.
	/// </summary>
	private static readonly int s_attachLox = ZSyncAnimation.GetHash("attach_lox");
	private static readonly int s_rideLox = Animator.StringToHash("Base Layer.RideLox");
	/// <summary>
	/// Locomotion state; Tick sends an attack, aim or block that is fading into it back to the ride
	/// state.
	/// </summary>
	private static readonly int s_movement = Animator.StringToHash("Base Layer.Movement");
	private static readonly int s_bowAimState = Animator.StringToHash("Base Layer.bow aim");
	private static readonly int s_bowFireState = Animator.StringToHash("Base Layer.bow fire");
	private static readonly int s_spearThrowState = Animator.StringToHash("Base Layer.spear_throw");
	private static readonly int s_crossbowFireState = Animator.StringToHash("Base Layer.crossbow fire");
	private static readonly int s_blocking = ZSyncAnimation.GetHash("blocking");

	// Blocking state per weapon stance (statei).
	private static readonly Dictionary<int, int> BlockStates = new()
	{
		{ 0, Animator.StringToHash("Base Layer.Unarmed Blocking") },
		{ 1, Animator.StringToHash("Base Layer.One handed Blocking") },
		{ 2, Animator.StringToHash("Base Layer.Two handed blocking") },
		{ 3, Animator.StringToHash("Base Layer.Bow blocking") },
		{ 4, Animator.StringToHash("Base Layer.Shield blocking") },
		{ 5, Animator.StringToHash("Base Layer.One handed Blocking") },
		{ 6, Animator.StringToHash("Base Layer.Shield blocking") },
		{ 7, Animator.StringToHash("Base Layer.Atgeir Blocking") },
		{ 8, Animator.StringToHash("Base Layer.Battleaxe Blocking") },
		{ 10, Animator.StringToHash("Base Layer.Crossbow Blocking") },
		{ 11, Animator.StringToHash("Base Layer.Dual Wield Blocking") },
		{ 12, Animator.StringToHash("Base Layer.Staff Blocking") },
		{ 13, Animator.StringToHash("Base Layer.Two handed blocking") },
		{ 14, Animator.StringToHash("Base Layer.One handed Blocking") },
		{ 15, Animator.StringToHash("Base Layer.Dual Wield Blocking") },
	};

	/// <summary>
	/// Every blocking state in one set, for HoldsRide.
	/// </summary>
	private static readonly HashSet<int> BlockStateHashes = new(BlockStates.Values);

	// Aim twist is spread over the spine chain by these weights.
	[NotNull]
	private static readonly (HumanBodyBones bone, float weight)[] TwistChain =
	{
		(HumanBodyBones.Spine, 0.3f),
		(HumanBodyBones.Chest, 0.3f),
		(HumanBodyBones.UpperChest, 0.4f),
	};

	/// <summary>
	/// Animator bool that is set while a bow is drawn; Tick uses it to enter the bow aim state from
	/// the ride state.
	/// </summary>
	private static readonly int s_bowAim = ZSyncAnimation.GetHash("bow_aim");
	/// <summary>
	/// Tag hash shared by attack states, used by AimModeOf and HoldsRide.
	/// </summary>
	private static readonly int s_attackTag = Animator.StringToHash("attack");

	// Vanilla clip name -> mounted clip; the weapon families add their own entries on load.
	[NotNull]
	private static readonly Dictionary<string, string> ClipMap = new()
	{
		{ "Attack1", "Mounted_Attack1_2" }, { "Attack2", "Mounted_Attack2" }, { "Attack3", "Mounted_Attack3" }, { "Sword-Attack-R4", "Mounted_Sword-Attack-R4" },
		{ "axe_swing", "Mounted_axe_swing" }, { "Axe combo 2", "Mounted_Axe_combo_2" }, { "Axe combo 3", "Mounted_Axe_combo_3" }, { "Axe Secondary Attack", "Mounted_Axe_Secondary_Attack" },
		{ "MaceAltAttack", "Mounted_MaceAltAttack" }, { "Javelin Stab", "Mounted_Javelin_Stab" }, { "throw_spear", "Mounted_throw_spear" },
		{ "Bow Aim Idle 01", "Mounted_Bow_Aim_Idle_01" }, { "Bow Aim Walk Forward", "Mounted_Bow_Aim_Idle_01" }, { "Bow Aim Walk Back", "Mounted_Bow_Aim_Idle_01" }, { "Bow Aim Walk Left", "Mounted_Bow_Aim_Idle_01" }, { "Bow Aim Walk Right", "Mounted_Bow_Aim_Idle_01" },
		{ "Bow Aim Recoil", "Mounted_Bow_Aim_Recoil" }, { "Fire Crossbow", "Mounted_Fire_Crossbow" }, { "Reload Crossbow", "Mounted_Reload_Crossbow" },
	};

	// Vanilla block clip prefix -> mounted block clip.
	[NotNull]
	private static readonly (string prefix, string blockClip)[] BlockFamilies =
	{
		( "Block idle", "Mounted_Block_idle" ), ( "Block TwoHand ", "Mounted_Block_idle" ), ( "Block Atgeir ", "Mounted_Block_idle" ),
		( "Sword And Shield Idle", "Mounted_Sword_And_Shield_Idle" ), ( "Block Shield ", "Mounted_Sword_And_Shield_Idle" ),
		( "fight idle", "Mounted_fight_idle" ), ( "Block Unarmed ", "Mounted_fight_idle" ),
		( "Block Bow ", "Mounted_Block_Bow_Idle" ),
		( "Crossbow Idle Block", "Mounted_Crossbow_Idle_Block" ), ( "Block Crossbow ", "Mounted_Crossbow_Idle_Block" ),
		( "Knife Idle Block", "Mounted_Knife_Idle_Block" ), ( "Block DualWield ", "Mounted_Knife_Idle_Block" ),
		( "Block Idle Staff", "Mounted_Block_Idle_Staff" ), ( "Block Staff ", "Mounted_Block_Idle_Staff" ),
	};

	/// <summary>
	/// FamilyOf looks families up by name. A DefaultReach of zero or more makes Melee true; Bows,
	/// Crossbows, both staff families and Bombs keep the default of -1. Enabled and Reach start
	/// null, and their readers treat null as enabled and as zero reach.
	/// </summary>
	[NotNull]
	internal static readonly WeaponFamily[] Families =
	{
		new("Swords", "one-handed swords", "Attack1_2", "Attack2", "Attack3", "Sword-Attack-R4") { DefaultReach = 0f, Original = true },
		new("Axes", "one-handed axes", "axe_swing", "Axe combo 2", "Axe combo 3", "Axe Secondary Attack") { DefaultReach = 0f, Original = true },
		new("Clubs", "clubs and maces", "Attack1_2", "Attack2", "Attack3", "MaceAltAttack") { DefaultReach = 0f, Original = true },
		new("Spears", "spears (stab and throw)", "Javelin Stab", "throw_spear") { DefaultReach = 0f, Original = true },
		new("Knives", "knives", "knife_slash0", "knife_slash1", "knife_slash2", "Knife JumpAttack") { DefaultReach = 0.75f },
		new("Torches", "torches", "Attack1_2", "Attack2", "Attack3") { DefaultReach = 0.25f, Original = true },
		new("Fists", "bare fists", "Punchstep 1_0", "Punchstep 2_0", "Kickstep") { DefaultReach = 0.75f },
		new("Greatswords", "two-handed swords", "Greatsword BaseAttack (1)", "Greatsword BaseAttack (2)", "Greatsword BaseAttack (3)", "Greatsword Secondary Attack") { DefaultReach = 0f },
		new("Battleaxes", "battleaxes", "BattleAxe1", "BattleAxe2", "BattleAxe_Combo3", "BattleAxeAltAttack") { DefaultReach = 0f },
		new("Sledges", "sledges and two-handed clubs", "Sledge-Attack1") { DefaultReach = 0f },
		new("Atgeirs", "atgeirs", "2Hand-Spear-Attack1", "2Hand-Spear-Attack9", "2Hand-Spear-Attack3", "Atgeir360Attack") { DefaultReach = 0f },
		new("Dual Axes", "dual axes", "DualAxes Attack 1", "DualAxes Attack 2 2", "DualAxes Attack 3 2", "DualAxes Attack 4", "DualAxes Attack Cleave") { DefaultReach = 0.25f },
		new("Dual Knives", "dual knives", "Knife Attack Combo (1)", "Knife Attack Combo (2)", "Knife Attack Combo (3)", "Knife Attack Leap") { DefaultReach = 0.75f },
		new("Bows", "bows", "Bow Aim Idle 01", "Bow Aim Recoil") { Original = true },
		new("Crossbows", "crossbows", "Fire Crossbow", "Reload Crossbow") { Original = true },
		new("Elemental Staffs", "elemental magic staffs (fire, frost, lightning, beam)", "Fireball Staff Attacks (1)", "Fireball Staff Attacks (2)", "FrostShield", "Thunderstruck", "Lightning Staff Attack", "Fire Crossbow", "Beam Staff Attack", "Beam Staff Attack Loop", "Beam Staff Attack 2 FW"),
		new("Blood Magic Staffs", "blood magic staffs (shield and summons)", "Ground Staff Attack", "Skeleton Summon", "Troll Summon"),
		new("Pickaxes", "pickaxes", "swing_pickaxe") { DefaultReach = 0.25f },
		new("Tools", "scythes and shovels", "Scything", "Attack Shovel 1 Upperbody", "Attack Shovel 2 Upperbody", "Attack Shovel 3", "Attack Shovel Secondary") { DefaultReach = 0.25f },
		new("Bombs", "thrown bombs", "BombThrow"),
	};

	// Ride pose variant per weapon stance (statei).
	[NotNull]
	private static readonly Dictionary<int, string> RideVariants = new()
	{
		{ 1, "1H" }, { 4, "Shield" }, { 5, "1H" }, { 6, "Shield" }, { 3, "Bow" }, { 2, "TwoHanded" },
		{ 7, "Atgeir" }, { 8, "Battleaxe" }, { 10, "Crossbow" }, { 11, "DualWield" }, { 12, "Staff" },
		{ 13, "Greatsword" }, { 14, "MagicItem" }, { 15, "DualWield" },
		{ 16, "Feaster" }, { 17, "Scythe" },
	};

	/// <summary>
	/// Game riding clips that are replaced for each variant; index 0, the idle clip, is also the
	/// lance block pose when no shield is carried.
	/// </summary>
	[NotNull]
	private static readonly string[] RideClips = { "Riding_Idle", "Riding_Walk", "Riding_Canter" };

	/// <summary>
	/// Item prefab names treated as lances; HoldsLance matches the drop prefab's name, and Tick and
	/// LanceVariant match the stable hash of the visual right item.
	/// </summary>
	[NotNull]
	internal static readonly string[] LancePrefabNames =
	{
		"Prisaren_OdinLance", "Prisaren_OdinWildwood_Lance", "Prisaren_OdinBronzepine_Lance", "Prisaren_OdinSerpent_Lance",
		"Prisaren_OdinMoonsilver_Lance", "Prisaren_OdinObsidian_Lance", "Prisaren_OdinBlackmetal_Lance",
		"Prisaren_OdinCarapace_Lance", "Prisaren_OdinBone_Lance", "Prisaren_OdinFrost_Lance",
	};

	private static readonly HashSet<string> s_lanceNames = new(LancePrefabNames);
	private static readonly HashSet<int> s_lanceItems = new(LancePrefabNames.Select(n => n.GetStableHashCode()));
	/// <summary>
	/// ZDO bool the owner writes from its couch input; other machines read it to run the same lance
	/// stages.
	/// </summary>
	private static readonly int s_lanceCouchKey = "OdinHorse_LanceCouched".GetStableHashCode();
	/// <summary>
	/// Animator int for the weapon stance; it keys BlockStates, RideVariants and ReadyStates.
	/// </summary>
	private static readonly int s_statei = ZSyncAnimation.GetHash("statei");

	/// <summary>
	/// The patches read these entries directly, so they are expected to be bound before the first
	/// player update.
	/// </summary>
	internal static ConfigEntry<bool> Enabled = null!, OtherTames = null!;
	internal static ConfigEntry<float> BowTurnLeft = null!, BowTurnRight = null!, BowPitch = null!, MeleeTurn = null!, ThrowTurn = null!;
	internal static ConfigEntry<float> LanceTurnRight = null!, LanceTurnLeft = null!, LancePitch = null!;
	internal static ConfigEntry<bool> LanceUnhorse = null!;
	internal static ConfigEntry<float> LanceUnhorsePower = null!, LanceStaminaDrain = null!, LanceHitInterval = null!;
	internal static ConfigEntry<float> LanceMinSpeed = null!, LanceFullSpeed = null!, LanceMaxPower = null!;
	internal static ConfigEntry<float> LanceChargeDamage = null!, LanceChargePush = null!;
	internal static ConfigEntry<float> BodyTurnSpeed = null!, AimBlendTime = null!;
	internal static ConfigEntry<float> MeleeReachBonus = null!, MeleeAimDown = null!, MeleeAimUp = null!, PickupReach = null!;
	internal static ConfigEntry<bool> HideCape = null!;
	internal static ConfigEntry<float> PlayerDamageTaken = null!, HorseDamageTaken = null!;

	/// <summary>
	/// Loaded mounted clips by asset name; a name that is absent means an override leaves the game
	/// clip in place.
	/// </summary>
	private static readonly Dictionary<string, AnimationClip> s_clips = new();
	/// <summary>
	/// Override controllers cached per original controller and variant, where a null variant means
	/// KeepRide; riders that share a controller share the override, and IsOurController checks
	/// membership in these values.
	/// </summary>
	private static readonly Dictionary<(RuntimeAnimatorController original, string family), AnimatorOverrideController> s_overrides = new();
	private static readonly ConditionalWeakTable<Player, Rider> s_riders = new();

	// Weapon stances (statei) in which the rider turns toward the aim while not attacking.
	private static readonly HashSet<int> ReadyStates = new()
	{
		1,
		3, 4, 10,
		5, 6, 2, 7, 8, 11, 12, 13, 15,
	};

	/// <summary>
	/// Scratch list reused by HideCapeOf to collect renderers without allocating.
	/// </summary>
	private static readonly List<Renderer> s_capeRenderers = new();
	private static readonly Dictionary<(RuntimeAnimatorController original, string clip), AnimatorOverrideController> s_footOverrides = new();
	/// <summary>
	/// Shared overlap buffer; a single query returns at most 32 colliders.
	/// </summary>
	private static readonly Collider[] s_lanceOverlap = new Collider[32];

	/// <summary>
	/// Starts at 0 while MountOf.Version starts at -1, so every saddle is computed on its first
	/// lookup.
	/// </summary>
	private static int s_mountsVersion;
	private static bool s_otherTames;

	internal static void Init([CanBeNull] AssetBundle bundle, ManualLogSource logger)
	{
		// Only the logger is stored; with a null bundle, LoadClips just computes family
		// availability.
		s_logger = logger;
		LoadClips(bundle);
	}

	internal static void LoadClips([CanBeNull] AssetBundle bundle)
	{
		// The first pass fills ClipMap with the family targets that LoadClipsFrom then fetches;
		// the second pass sets Available from what actually loaded. Clips already loaded are kept,
		// so another call only adds clips.
		UpdateFamilies();
		if (bundle != null) {
			LoadClipsFrom(bundle);
		}

		UpdateFamilies();
		string[] missing = Families.Where(f => !f.Available).Select(f => f.Name).ToArray();
		if (missing.Length != 0) {
			s_logger?.LogInfo("No mounted clips yet for: " + string.Join(", ", missing) + ". Attacking with those dismounts, as in vanilla.");
		}
	}

	/// <summary>
	/// Loads every clip an override might name: mapped attack clips, block clips, ride poses for
	/// every stance variant plus Plain, the lance poses and transitions with and without a shield,
	/// and both charge clips. Assets that are missing are skipped without error.
	/// </summary>
	private static void LoadClipsFrom(AssetBundle bundle)
	{
		void Load(string name)
		{
			if (s_clips.ContainsKey(name)) {
				return;
			}

			AnimationClip clip = bundle.LoadAsset<AnimationClip>(name);
			if (clip != null) {
				s_clips[name] = clip;
			}
		}

		foreach (string name in ClipMap.Values.Concat(BlockFamilies.Select(f => f.blockClip)).Distinct()) {
			Load(name);
		}

		// For example, variant 1H yields Mounted_Riding_Idle_1H, Mounted_Riding_Walk_1H and
		// Mounted_Riding_Canter_1H.
		foreach (string variant in RideVariants.Values.Append(PlainVariant)) {
			foreach (string rideClip in RideClips) {
				Load(RidePoseName(rideClip, variant));
			}
		}

		List<string> lanceClips = new() { LanceBlockClip };
		// The empty suffix gives the no-shield set; Shield gives names such as
		// Mounted_Riding_Walk_LanceShield and Mounted_Lance_Lower_Shield.
		foreach (string shield in new[] { "", "Shield" }) {
			foreach (string rideClip in RideClips) {
				lanceClips.Add(RidePoseName(rideClip, "Lance" + shield));
				lanceClips.Add(RidePoseName(rideClip, "LanceCouched" + shield));
			}

			lanceClips.Add(LanceTransitionClip(LanceLowerClip, shield));
			lanceClips.Add(LanceTransitionClip(LanceRaiseClip, shield));
		}

		foreach (string name in lanceClips) {
			Load(name);
		}

		foreach (string name in new[] { ChargeClip, "Lance_Charge_Shield" }) {
			Load(name);
		}
	}

	private static string LanceTransitionClip(string clip, string shield) => shield == "" ? clip : clip + "_" + shield;

	/// <summary>
	/// The lance transition variants replace all three riding clips with the one transition clip,
	/// so the pose is the same at idle, walk and canter. Any other variant falls back to Plain when
	/// its own pose is not loaded; if Plain is missing too, GetOverride leaves the game clip.
	/// </summary>
	private static string RideClipFor(string rideClip, string variant) => variant switch
	{
		"LanceLower" => LanceLowerClip,
		"LanceLowerShield" => LanceTransitionClip(LanceLowerClip, "Shield"),
		"LanceRaise" => LanceRaiseClip,
		"LanceRaiseShield" => LanceTransitionClip(LanceRaiseClip, "Shield"),
		_ => s_clips.ContainsKey(RidePoseName(rideClip, variant)) ? RidePoseName(rideClip, variant) : RidePoseName(rideClip, PlainVariant),
	};

	[CanBeNull]
	private static string BlockClipFor(string vanillaClip, [CanBeNull] string variant)
	{
		string clip = BlockClipFor(vanillaClip);
		if (clip == null || variant == null || !variant.StartsWith("Lance", StringComparison.Ordinal)) {
			return clip;
		}

		return variant.EndsWith("Shield", StringComparison.Ordinal) ? LanceBlockClip : RidePoseName(RideClips[0], "Lance");
	}

	/// <summary>
	/// For example, Riding_Canter with Lance gives Mounted_Riding_Canter_Lance.
	/// </summary>
	private static string RidePoseName(string rideClip, string variant) => "Mounted_" + rideClip + "_" + variant;

	/// <summary>
	/// Aim angles are measured against the saddle's attach point when there is one, so they are
	/// relative to the mount rather than to the player's own facing.
	/// </summary>
	private static Transform AimBasis(Player player) => player.m_attachPoint != null ? player.m_attachPoint : player.transform;

	private static bool IsRidingMount(Player player) => RiddenMount(player) != null;

	[CanBeNull]
	private static Sadle RiddenMount(Player player)
	{
		if (!player.m_attached || player.GetDoodadController() is not Sadle sadle || sadle == null || sadle.GetCharacter() == null) {
			return null;
		}

		return MountInfo(sadle).Combat ? sadle : null;
	}

	/// <summary>
	/// True only when the chosen attack belongs to a family that has all its clips loaded and is
	/// not switched off. A bow-draw attack must also use the standard bow draw state; a draw attack
	/// with any other draw state is refused.
	/// </summary>
	private static bool HasMountedAttack(Humanoid humanoid, bool secondary)
	{
		ItemDrop.ItemData weapon = humanoid.GetCurrentWeapon();
		if (weapon == null) {
			return false;
		}

		Attack attack = secondary ? weapon.m_shared.m_secondaryAttack : weapon.m_shared.m_attack;
		if (attack == null) {
			return false;
		}

		WeaponFamily family = FamilyOf(weapon, attack);
		if (family == null || !family.Available || family.Enabled is { Value: false }) {
			return false;
		}

		return !attack.m_bowDraw || attack.m_drawAnimationState == BowDrawState;
	}

	/// <summary>
	/// Matches the right item's drop prefab name, so it needs the item data; Tick and LanceVariant
	/// test the visual right-item hash instead.
	/// </summary>
	private static bool HoldsLance(Humanoid humanoid) => humanoid.GetRightItem()?.m_dropPrefab is { } prefab && s_lanceNames.Contains(prefab.name);

	/// <summary>
	/// Reads the state Tick recorded, so it also works for remote players' copies.
	/// </summary>
	private static bool IsMounted(Character character) => character is Player player && s_riders.TryGetValue(player, out Rider rider) && rider.Mounted;

	/// <summary>
	/// During a transition it reads the state being entered, so the aim mode changes as soon as the
	/// fade starts. The tests go from named states to general ones: bow aim and fire, spear throw,
	/// crossbow fire, any attack in stance 12 (ranged), any other attack (melee), and finally a
	/// ready stance.
	/// </summary>
	private static AimMode AimModeOf(Animator animator)
	{
		AnimatorStateInfo state = animator.IsInTransition(0) ? animator.GetNextAnimatorStateInfo(0) : animator.GetCurrentAnimatorStateInfo(0);
		if (state.fullPathHash == s_bowAimState || state.fullPathHash == s_bowFireState) {
			return AimMode.Bow;
		}

		if (state.fullPathHash == s_spearThrowState) {
			return AimMode.Throw;
		}

		if (state.fullPathHash == s_crossbowFireState) {
			return AimMode.Ranged;
		}

		if (state.tagHash == s_attackTag && animator.GetInteger(s_statei) == 12) {
			return AimMode.Ranged;
		}

		if (state.tagHash == s_attackTag) {
			return AimMode.Melee;
		}

		return ReadyStates.Contains(animator.GetInteger(s_statei)) ? AimMode.Ready : AimMode.None;
	}

	/// <summary>
	/// Converts the direction to body space, clamps yaw to the range -BowTurnLeft..BowTurnRight and
	/// pitch to ±BowPitch, and rebuilds a world direction from the clamped angles. Pitch is negated
	/// because a positive X rotation tips forward downward. With limits of 90, 90 and 40, a look
	/// 120° right and 60° up becomes yaw 90 and pitch 40.
	/// </summary>
	private static Vector3 ClampAim(Transform body, Vector3 dir, out float yaw, out float pitch)
	{
		Vector3 local = body.InverseTransformDirection(dir);
		yaw = Mathf.Clamp(Mathf.Atan2(local.x, local.z) * Mathf.Rad2Deg, -BowTurnLeft.Value, BowTurnRight.Value);
		float flat = new Vector2(local.x, local.z).magnitude;
		pitch = Mathf.Clamp(Mathf.Atan2(local.y, flat) * Mathf.Rad2Deg, -BowPitch.Value, BowPitch.Value);
		return body.rotation * (Quaternion.Euler(-pitch, yaw, 0f) * Vector3.forward);
	}

	/// <summary>
	/// Yaw of the line between the shoulders, measured against the basis: zero when the right
	/// shoulder lies straight to the right, positive when the right shoulder is swung back, that
	/// is, when the chest is turned right. Zero if either bone is missing.
	/// </summary>
	private static float ChestYaw(Animator animator, Transform basis)
	{
		Transform left = animator.GetBoneTransform(HumanBodyBones.LeftUpperArm);
		Transform right = animator.GetBoneTransform(HumanBodyBones.RightUpperArm);
		if (left == null || right == null) {
			return 0f;
		}

		Vector3 shoulders = basis.InverseTransformDirection(right.position - left.position);
		return Mathf.Atan2(-shoulders.z, shoulders.x) * Mathf.Rad2Deg;
	}

	/// <summary>
	/// States during which the ride bool is held off: any attack, bow aim, or any blocking state.
	/// </summary>
	private static bool HoldsRide(AnimatorStateInfo state) => state.tagHash == s_attackTag || state.fullPathHash == s_bowAimState || BlockStateHashes.Contains(state.fullPathHash);

	/// <summary>
	/// Builds, once per original controller and variant, an override on the base controller. It
	/// starts from the original's own overrides and replaces clips by name: ClipMap first, then
	/// riding clips for the variant, then block clips. A cached controller that has been destroyed
	/// is rebuilt.
	/// </summary>
	private static AnimatorOverrideController GetOverride(RuntimeAnimatorController original, [CanBeNull] string variant)
	{
		if (s_overrides.TryGetValue((original, variant), out AnimatorOverrideController cached) && cached != null) {
			return cached;
		}

		AnimatorOverrideController controller = new(original is AnimatorOverrideController nested ? nested.runtimeAnimatorController : original)
		{
			name = original.name + " (OdinHorse mounted " + variant + ")",
		};
		// The keys are the base controller's clips, so mapping uses the game's clip names even if
		// the original already replaced them; where no mounted clip applies, the original's
		// replacement is kept.
		List<KeyValuePair<AnimationClip, AnimationClip>> overrides = new(controller.overridesCount);
		(original as AnimatorOverrideController ?? controller).GetOverrides(overrides);
		for (int i = 0; i < overrides.Count; ++i) {
			AnimationClip source = overrides[i].Key;
			if (source == null) {
				continue;
			}

			// A ClipMap hit wins over ride and block mapping; with a null variant (KeepRide), the
			// riding clips are left alone.
			string target = ClipMap.TryGetValue(source.name, out string mapped) ? mapped
				: variant != null && RideClips.Contains(source.name) ? RideClipFor(source.name, variant)
				: BlockClipFor(source.name, variant);
			if (target != null && s_clips.TryGetValue(target, out AnimationClip clip)) {
				overrides[i] = new KeyValuePair<AnimationClip, AnimationClip>(source, clip);
			}
		}

		controller.ApplyOverrides(overrides);
		return s_overrides[(original, variant)] = controller;
	}

	// Swaps the controller, carrying the parameters and the playing states (or the rider's last good
	// pose) across.
	private static void SetController(Animator animator, RuntimeAnimatorController controller, [CanBeNull] Rider restore = null)
	{
		if (animator.runtimeAnimatorController == controller) {
			return;
		}

		// Parameters are read before the swap because assigning a controller resets them; bools
		// and ints travel through the float array, and triggers are not carried over.
		AnimatorControllerParameter[] parameters = animator.parameters;
		float[] values = new float[parameters.Length];
		for (int i = 0; i < parameters.Length; ++i) {
			AnimatorControllerParameter parameter = parameters[i];
			values[i] = parameter.type switch
			{
				AnimatorControllerParameterType.Bool => animator.GetBool(parameter.nameHash) ? 1f : 0f,
				AnimatorControllerParameterType.Float => animator.GetFloat(parameter.nameHash),
				AnimatorControllerParameterType.Int => animator.GetInteger(parameter.nameHash),
				_ => 0f,
			};
		}

		AnimatorStateInfo[] states = new AnimatorStateInfo[animator.layerCount];
		for (int layer = 0; layer < states.Length; ++layer) {
			states[layer] = animator.GetCurrentAnimatorStateInfo(layer);
		}

		animator.runtimeAnimatorController = controller;
		for (int i = 0; i < parameters.Length; ++i) {
			AnimatorControllerParameter parameter = parameters[i];
			switch (parameter.type) {
				case AnimatorControllerParameterType.Bool:
					animator.SetBool(parameter.nameHash, values[i] > 0f);
					break;
				case AnimatorControllerParameterType.Float:
					animator.SetFloat(parameter.nameHash, values[i]);
					break;
				case AnimatorControllerParameterType.Int:
					animator.SetInteger(parameter.nameHash, (int)values[i]);
					break;
			}
		}

		// Each layer replays its previous state at its normalized time. If a Rider was passed and
		// has remembered states, those are replayed instead, because after a foreign controller
		// the current states are not ours.
		for (int layer = 0; layer < Mathf.Min(states.Length, animator.layerCount); ++layer) {
			if (restore?.GoodStates != null && layer < restore.GoodStates.Length) {
				animator.Play(restore.GoodStates[layer], layer, restore.GoodTimes[layer]);
			} else {
				animator.Play(states[layer].fullPathHash, layer, states[layer].normalizedTime);
			}
		}

		// A zero-length update applies the new controller's pose in this frame.
		animator.Update(0f);
	}

	private static void PausePoseDriver(Player player, Rider rider)
	{
		if (s_windstrideDriver == null) {
			return;
		}

		// Only an enabled driver is disabled and remembered, so ResumePoseDriver never turns on
		// one that was already off.
		if (player.GetComponent(s_windstrideDriver) is Behaviour { enabled: true } driver) {
			driver.enabled = false;
			rider.PausedPoseDriver = driver;
		}
	}

	private static void ResumePoseDriver(Rider rider)
	{
		if (rider.PausedPoseDriver != null) {
			rider.PausedPoseDriver.enabled = true;
		}

		rider.PausedPoseDriver = null;
	}

	private static bool IsOurController([CanBeNull] RuntimeAnimatorController controller) => controller is AnimatorOverrideController overrides && s_overrides.ContainsValue(overrides);

	/// <summary>
	/// Snapshot of every layer's state and time, taken each mounted tick; SetController replays it
	/// when a foreign controller had replaced the mounted override.
	/// </summary>
	private static void RememberGoodPose(Animator animator, Rider rider)
	{
		int layers = animator.layerCount;
		if (rider.GoodStates == null || rider.GoodStates.Length != layers) {
			rider.GoodStates = new int[layers];
			rider.GoodTimes = new float[layers];
		}

		for (int layer = 0; layer < layers; ++layer) {
			AnimatorStateInfo state = animator.GetCurrentAnimatorStateInfo(layer);
			rider.GoodStates[layer] = state.fullPathHash;
			rider.GoodTimes[layer] = state.normalizedTime;
		}
	}

	// Another mod swapped the controller while mounted: put the mounted override back.
	private static bool ReclaimController(Player player, Animator animator, Rider rider)
	{
		// Applies only while mounted with a saved original controller; a current controller that
		// is ours or the original needs nothing.
		if (rider.Original == null) {
			return false;
		}

		RuntimeAnimatorController current = animator.runtimeAnimatorController;
		if (IsOurController(current) || current == rider.Original) {
			return false;
		}

		// KeepRide riders use their stored variant, which may be null; others fall back to Plain.
		// Passing the rider replays the remembered good pose.
		SetController(animator, GetOverride(rider.Original, rider.KeepRide ? rider.Variant : rider.Variant ?? PlainVariant), rider);
		return true;
	}

	/// <summary>
	/// Every ClothScanInterval seconds, scans the player's cloth and damps each new one once; the
	/// timer starts at zero, so the first scan runs at once. For example, a velocity scale of 1
	/// becomes 0.25 and an acceleration scale of 1 becomes 0.1.
	/// </summary>
	private static void CalmCloth(Player player, Rider rider, float dt)
	{
		rider.ClothScanTimer -= dt;
		if (rider.ClothScanTimer > 0f) {
			return;
		}

		rider.ClothScanTimer = ClothScanInterval;
		foreach (Cloth cloth in player.GetComponentsInChildren<Cloth>()) {
			if (!rider.CalmedCloth.ContainsKey(cloth)) {
				rider.CalmedCloth[cloth] = (cloth.worldVelocityScale, cloth.worldAccelerationScale);
				cloth.worldVelocityScale *= MountedClothVelocity;
				cloth.worldAccelerationScale *= MountedClothAcceleration;
			}
		}
	}

	/// <summary>
	/// Disables and records the enabled renderers under each shoulder item. It runs every mounted
	/// tick, so a cape equipped mid-ride is also hidden, and because only enabled renderers are
	/// taken, none is recorded twice.
	/// </summary>
	private static void HideCapeOf(Player player, Rider rider)
	{
		List<GameObject> shoulders = player.m_visEquipment != null ? player.m_visEquipment.m_shoulderItemInstances : null;
		if (shoulders == null) {
			return;
		}

		foreach (GameObject shoulder in shoulders) {
			if (shoulder == null) {
				continue;
			}

			shoulder.GetComponentsInChildren(s_capeRenderers);
			foreach (Renderer renderer in s_capeRenderers) {
				if (renderer.enabled) {
					renderer.enabled = false;
					rider.HiddenCape.Add(renderer);
				}
			}
		}
	}

	private static void ShowCape(Rider rider)
	{
		foreach (Renderer renderer in rider.HiddenCape) {
			if (renderer != null) {
				renderer.enabled = true;
			}
		}

		rider.HiddenCape.Clear();
	}

	/// <summary>
	/// Resetting the timer makes the next ride scan its cloth immediately.
	/// </summary>
	private static void RestoreCloth(Rider rider)
	{
		foreach (KeyValuePair<Cloth, (float velocity, float acceleration)> entry in rider.CalmedCloth) {
			if (entry.Key != null) {
				entry.Key.worldVelocityScale = entry.Value.velocity;
				entry.Key.worldAccelerationScale = entry.Value.acceleration;
			}
		}

		rider.CalmedCloth.Clear();
		rider.ClothScanTimer = 0f;
	}

	/// <summary>
	/// Per-frame driver for each player copy. The owner derives the mounted state from the saddle
	/// and publishes it, with the seat, ride and keep hashes, to the ZDO, writing only what
	/// changed; other machines read these values. When the mounted state changes, the original
	/// controller is saved or restored and the lance state is reset. While mounted, Tick picks the
	/// variant, swaps in the matching override, and holds the ride bool off during attacks, aims
	/// and blocks.
	/// </summary>
	private static void Tick(Player player)
	{
		ZNetView nview = player.m_nview;
		Animator animator = player.m_animator;
		if (nview == null || !nview.IsValid() || animator == null) {
			return;
		}

		ZDO zdo = nview.GetZDO();
		Rider rider = s_riders.GetOrCreateValue(player);
		bool mounted;
		if (nview.IsOwner()) {
			Sadle sadle = Enabled.Value ? RiddenMount(player) : null;
			MountSeat seat = sadle != null ? MountInfo(sadle).Seat : null;
			mounted = sadle != null;
			string attach = sadle != null ? sadle.m_attachAnimation : "";
			// Zero for no attach animation or the default attach_lox; a nonzero value makes the
			// rider Redirected unless the seat keeps the riding animation.
			int rideHash = mounted && !string.IsNullOrEmpty(attach) && attach != "attach_lox" ? ZSyncAnimation.GetHash(attach) : 0;
			if (zdo.GetBool(s_mountedKey, false) != mounted) {
				zdo.Set(s_mountedKey, mounted);
			}

			int seatHash = seat?.Hash ?? 0;
			if (zdo.GetInt(s_mountSeatKey, 0) != seatHash) {
				zdo.Set(s_mountSeatKey, seatHash, false);
			}

			if (zdo.GetInt(s_mountRideKey, 0) != rideHash) {
				zdo.Set(s_mountRideKey, rideHash, false);
			}

			// Keep carries the ride state hash itself, so remote machines need no seat lookup to
			// know which state to hold.
			int keep = mounted && seat is { KeepRidingAnimation: true } ? RideStateFor(attach) : 0;
			if (zdo.GetInt(s_mountKeepKey, 0) != keep) {
				zdo.Set(s_mountKeepKey, keep, false);
			}
		} else {
			mounted = zdo.GetBool(s_mountedKey, false);
		}

		// The seat is resolved from the synced hash every tick, so remote copies pick up seat
		// changes.
		rider.Seat = mounted ? SeatByHash(zdo.GetInt(s_mountSeatKey, 0)) : null;
		if (mounted != rider.Mounted) {
			if (mounted) {
				// The on-foot lance override is undone first, so the saved original is the
				// player's own controller.
				RestoreFoot(animator, rider);
				rider.Original = animator.runtimeAnimatorController;
				rider.RideParam = zdo.GetInt(s_mountRideKey, 0);
				int keepState = zdo.GetInt(s_mountKeepKey, 0);
				rider.KeepRide = keepState != 0;
				// With KeepRide and a nonzero ride hash, the mount's own bool and ride state are
				// driven; otherwise attach_lox and RideLox are used, which is what Redirected
				// relies on.
				rider.RideBool = rider.KeepRide && rider.RideParam != 0 ? rider.RideParam : s_attachLox;
				rider.RideState = rider.KeepRide ? keepState : s_rideLox;
			} else if (rider.Original != null) {
				// A redirected rider had attach_lox forced on, so it is cleared before the
				// original controller comes back.
				if (rider.Redirected) {
					animator.SetBool(s_attachLox, false);
				}

				rider.RideParam = 0;
				rider.KeepRide = false;
				SetController(animator, rider.Original);
				RestoreCloth(rider);
				ResumePoseDriver(rider);
				ShowCape(rider);
				rider.Original = null;
			}

			rider.Mounted = mounted;
			// Reset on every mount change, so no lance stage, couch input or attach hold carries
			// over into the next ride.
			rider.HoldingAttach = false;
			rider.LanceStage = LanceStage.Raised;
			rider.LanceTime = 0f;
			rider.LanceInput = false;
		}

		if (!mounted) {
			// On foot, the charge override runs on every copy, but only the owner deals the charge
			// hits.
			FootLance(player, animator, rider);
			if (nview.IsOwner()) {
				FootChargeStrike(player, rider);
			}

			return;
		}

		// Mounted, but with no saved original controller, there is nothing to override.
		if (rider.Original == null) {
			return;
		}

		CalmCloth(player, rider, Time.deltaTime);
		PausePoseDriver(player, rider);
		if (HideCape.Value) {
			HideCapeOf(player, rider);
		} else if (rider.HiddenCape.Count > 0) {
			ShowCape(rider);
		}

		LanceStage stage = rider.LanceStage;
		// A held lance decides the variant. Without one, KeepRide uses a null variant so the
		// mount's own ride clips stay, and other riders use the stance's variant or Plain.
		string variant = LanceVariant(player, animator, rider, zdo, nview.IsOwner(), Time.deltaTime)
			?? (rider.KeepRide ? null : RideVariants.TryGetValue(animator.GetInteger(s_statei), out string rideVariant) ? rideVariant : PlainVariant);
		rider.Variant = variant;
		AnimatorOverrideController controller = GetOverride(rider.Original, variant);
		if (animator.runtimeAnimatorController != controller) {
			RuntimeAnimatorController current = animator.runtimeAnimatorController;
			// If the current controller is neither ours nor the original, a foreign controller
			// took over, so the remembered good pose is replayed rather than its states.
			bool replaced = !IsOurController(current) && current != rider.Original;
			SetController(animator, controller, replaced ? rider : null);
			// After a lance stage change, the ride state is re-entered at the stage's progress;
			// for example, 0.25 s into a 0.5 s lowering, it restarts at a normalized time of 0.5.
			if (rider.Lance && rider.LanceStage != stage && animator.GetCurrentAnimatorStateInfo(0).fullPathHash == rider.RideState) {
				animator.Play(rider.RideState, 0, LanceRideTime(rider));
				animator.Update(0f);
			}
		}

		// Taken after any swap, so the stored pose belongs to the mounted override.
		RememberGoodPose(animator, rider);
		if (rider.Lance && nview.IsOwner()) {
			LanceStrike(player, rider);
		}

		AnimatorStateInfo state = animator.GetCurrentAnimatorStateInfo(0);
		bool inTransition = animator.IsInTransition(0);
		AnimatorStateInfo next = inTransition ? animator.GetNextAnimatorStateInfo(0) : default;
		// The mounted animator sits in the ride state, so bow aim and blocking are entered by hand
		// with a short crossfade. The last branch catches an attack, aim or block that is fading
		// into Movement and sends it back to the ride state.
		if (!inTransition && state.fullPathHash == rider.RideState && animator.GetBool(s_bowAim)) {
			animator.CrossFadeInFixedTime(s_bowAimState, ReturnToRideFade, 0);
		} else if (!inTransition && state.fullPathHash == rider.RideState && animator.GetBool(s_blocking)) {
			animator.CrossFadeInFixedTime(BlockStates.TryGetValue(animator.GetInteger(s_statei), out int block) ? block : BlockStates[0], ReturnToRideFade, 0);
		} else if (inTransition && HoldsRide(state) && next.fullPathHash == s_movement) {
			animator.CrossFadeInFixedTime(rider.RideState, ReturnToRideFade, 0);
		}

		// During a transition the destination state decides, so the hold starts as the fade into
		// an attack starts.
		bool holdRide = inTransition ? HoldsRide(next) : HoldsRide(state);
		if (rider.Redirected) {
			// A redirected rider's own ride bool is always kept off, because attach_lox stands in
			// for it.
			animator.SetBool(rider.RideParam, false);
		}

		if (holdRide) {
			// Turning the ride bool off lets the attack or block states play; HoldingAttach
			// records that the bool must be handed back.
			animator.SetBool(rider.RideBool, false);
			rider.HoldingAttach = true;
			return;
		}

		// Redirected riders go back to the lox ride by setting attach_lox.
		if (rider.Redirected) {
			animator.SetBool(s_attachLox, true);
			rider.HoldingAttach = false;
			return;
		}

		if (rider.HoldingAttach) {
			// The bool is handed back with the value stored in the ZDO under the salted key rather
			// than forced to true.
			animator.SetBool(rider.RideBool, zdo.GetInt(ZSyncSalt + rider.RideBool, 0) != 0);
			rider.HoldingAttach = false;
		}
	}

	// On foot, a held lance replaces the knife leap with the lance charge.
	private static void FootLance(Player player, Animator animator, Rider rider)
	{
		bool lance = player.m_visEquipment != null && s_lanceItems.Contains(player.m_visEquipment.m_rightItem);
		// Shield stances 4 and 6 use the shield version of the charge clip.
		string clip = animator.GetInteger(s_statei) is 4 or 6 ? "Lance_Charge_Shield" : ChargeClip;
		// Without a lance, or without the clip, any foot override is undone.
		if (!lance || !s_clips.ContainsKey(clip)) {
			RestoreFoot(animator, rider);
			return;
		}

		RuntimeAnimatorController current = animator.runtimeAnimatorController;
		if (current == null) {
			return;
		}

		// The controller underneath is remembered only if it is not already one of our foot
		// overrides, so overrides never stack.
		if (!IsFootController(current)) {
			rider.FootOriginal = current;
		}

		if (rider.FootOriginal == null) {
			return;
		}

		AnimatorOverrideController controller = GetFootOverride(rider.FootOriginal, clip);
		if (current != controller) {
			SetController(animator, controller);
		}
	}

	private static bool IsFootController([CanBeNull] RuntimeAnimatorController controller) => controller is AnimatorOverrideController overrides && s_footOverrides.ContainsValue(overrides);

	/// <summary>
	/// Swaps back only while our foot override is current; a foreign controller is left in place,
	/// but the saved original is dropped either way.
	/// </summary>
	private static void RestoreFoot(Animator animator, Rider rider)
	{
		if (rider.FootOriginal == null) {
			return;
		}

		if (IsFootController(animator.runtimeAnimatorController)) {
			SetController(animator, rider.FootOriginal);
		}

		rider.FootOriginal = null;
	}

	/// <summary>
	/// Built the same way as GetOverride, but only the knife leap clip is replaced; cached per
	/// original controller and clip. The clip must already be in s_clips, which FootLance checks
	/// before calling.
	/// </summary>
	private static AnimatorOverrideController GetFootOverride(RuntimeAnimatorController original, string clipName)
	{
		if (s_footOverrides.TryGetValue((original, clipName), out AnimatorOverrideController cached) && cached != null) {
			return cached;
		}

		AnimatorOverrideController controller = new(original is AnimatorOverrideController nested ? nested.runtimeAnimatorController : original)
		{
			name = original.name + " (OdinHorse " + clipName + ")",
		};
		List<KeyValuePair<AnimationClip, AnimationClip>> overrides = new(controller.overridesCount);
		(original as AnimatorOverrideController ?? controller).GetOverrides(overrides);
		for (int i = 0; i < overrides.Count; ++i) {
			if (overrides[i].Key != null && overrides[i].Key.name == KnifeLeapClip) {
				overrides[i] = new KeyValuePair<AnimationClip, AnimationClip>(overrides[i].Key, s_clips[clipName]);
			}
		}

		controller.ApplyOverrides(overrides);
		return s_footOverrides[(original, clipName)] = controller;
	}

	/// <summary>
	/// Advances the lance stages and returns the ride variant name, or null when no lance is held.
	/// The owner publishes its couch input to the ZDO, and other copies follow it. Reversing during
	/// a move starts the opposite move at the mirrored time so the pose does not jump: releasing
	/// 0.2 s into a 0.5 s lowering gives Raising at 0.3 s.
	/// </summary>
	[CanBeNull]
	private static string LanceVariant(Player player, Animator animator, Rider rider, ZDO zdo, bool owner, float dt)
	{
		rider.Lance = player.m_visEquipment != null && s_lanceItems.Contains(player.m_visEquipment.m_rightItem);
		if (!rider.Lance) {
			rider.LanceStage = LanceStage.Raised;
			rider.LanceTime = 0f;
			return null;
		}

		bool couch;
		if (owner) {
			couch = rider.LanceInput;
			if (zdo.GetBool(s_lanceCouchKey, false) != couch) {
				zdo.Set(s_lanceCouchKey, couch);
			}
		} else {
			couch = zdo.GetBool(s_lanceCouchKey, false);
		}

		float moveTime = LanceMoveTime();
		switch (rider.LanceStage) {
			case LanceStage.Raised when couch:
				rider.LanceStage = LanceStage.Lowering;
				rider.LanceTime = 0f;
				break;
			case LanceStage.Couched when !couch:
				rider.LanceStage = LanceStage.Raising;
				rider.LanceTime = 0f;
				break;
			case LanceStage.Lowering when !couch:
				rider.LanceStage = LanceStage.Raising;
				rider.LanceTime = Mathf.Max(0f, moveTime - rider.LanceTime);
				break;
			case LanceStage.Raising when couch:
				rider.LanceStage = LanceStage.Lowering;
				rider.LanceTime = Mathf.Max(0f, moveTime - rider.LanceTime);
				break;
		}

		// A move ends in the same frame its time reaches the lowering clip's length.
		if (rider.LanceStage is LanceStage.Lowering or LanceStage.Raising) {
			rider.LanceTime += dt;
			if (rider.LanceTime >= moveTime) {
				rider.LanceStage = rider.LanceStage == LanceStage.Lowering ? LanceStage.Couched : LanceStage.Raised;
			}
		}

		// Shield stances append Shield; for example, Couched with a shield gives
		// LanceCouchedShield.
		string shield = animator.GetInteger(s_statei) is 4 or 6 ? "Shield" : "";
		return rider.LanceStage switch
		{
			LanceStage.Lowering => "LanceLower" + shield,
			LanceStage.Couched => "LanceCouched" + shield,
			LanceStage.Raising => "LanceRaise" + shield,
			_ => "Lance" + shield,
		};
	}

	/// <summary>
	/// Couched lance hits, run only on the owner. While lowering or couched, stamina drains per
	/// second; running dry sets LanceExhausted, which cancels the couch until attack is released. A
	/// hit needs the mount's horizontal speed above LanceMinSpeed; power rises in a straight line
	/// to 1 at LanceFullSpeed and is capped at LanceMaxPower.
	/// </summary>
	private static void LanceStrike(Player player, Rider rider)
	{
		if (rider.LanceStage is LanceStage.Lowering or LanceStage.Couched && LanceStaminaDrain.Value > 0f) {
			player.UseStamina(LanceStaminaDrain.Value * Time.deltaTime);
			if (!player.HaveStamina(0f)) {
				rider.LanceExhausted = true;
				rider.LanceInput = false;
			}
		}

		// Leaving the couched stage forgets the per-target cooldowns.
		if (rider.LanceStage != LanceStage.Couched) {
			rider.LanceHits.Clear();
			return;
		}

		if (player.GetDoodadController() is not Sadle sadle || sadle == null) {
			return;
		}

		Character mount = sadle.GetCharacter();
		if (mount == null) {
			return;
		}

		Vector3 velocity = mount.GetVelocity();
		float speed = new Vector2(velocity.x, velocity.z).magnitude;
		float minSpeed = LanceMinSpeed.Value;
		// Full speed is kept at least 0.1 above the minimum, so the division below never divides
		// by zero.
		float fullSpeed = Mathf.Max(minSpeed + 0.1f, LanceFullSpeed.Value);
		// With min 4 and full 10, a speed of 7 gives power (7-4)/6 = 0.5 and a speed of 13 gives
		// 1.5 unless LanceMaxPower is lower; below the minimum, power is negative and nothing is
		// hit.
		float power = Mathf.Min((speed - minSpeed) / (fullSpeed - minSpeed), LanceMaxPower.Value);
		if (power <= 0f) {
			return;
		}

		ItemDrop.ItemData weapon = player.GetRightItem();
		GameObject instance = player.m_visEquipment != null ? player.m_visEquipment.m_rightItemInstance : null;
		Transform tip = instance != null ? instance.transform.Find("tip") : null;
		// The lance model needs a child named tip; without it, or with a worn-out weapon, nothing
		// is hit.
		if (weapon == null || tip == null || weapon.m_shared.m_useDurability && weapon.m_durability <= 0f) {
			return;
		}

		Vector3 grip = instance.transform.position;
		// The capsule runs from 45% of the way from the tip toward the grip out to the tip.
		Vector3 start = Vector3.Lerp(tip.position, grip, LanceHitReach);
		if (s_lanceMask == 0) {
			s_lanceMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "piece_nonsolid", "character", "character_net", "character_ghost", "hitbox", "character_noenv", "vehicle");
		}

		int count = Physics.OverlapCapsuleNonAlloc(start, tip.position, LanceHitRadius, s_lanceOverlap, s_lanceMask, QueryTriggerInteraction.UseGlobal);
		for (int i = 0; i < count; ++i) {
			Collider collider = s_lanceOverlap[i];
			Character target = LanceTarget(player, collider, mount.gameObject);
			if (target is null) {
				continue;
			}

			int id = target.gameObject.GetInstanceID();
			// A target can be hit again only LanceHitInterval seconds after its last hit, keyed by
			// its instance id.
			if (rider.LanceHits.TryGetValue(id, out float nextHit) && Time.time < nextHit) {
				continue;
			}

			rider.LanceHits[id] = Time.time + LanceHitInterval.Value;
			Vector3 dir = (tip.position - grip).normalized;
			// Damage scales with power, and the push is the weapon's attack force times power.
			HitData hit = LanceHit(player, weapon, target, collider, tip.position, dir, power, weapon.m_shared.m_attackForce * power, weapon.m_shared.m_attack.m_staggerMultiplier);
			// Unhorsing needs the option on, power at or above the threshold, and PvP on for both
			// players; the victim's owner carries it out through the RPC.
			if (LanceUnhorse.Value && power >= LanceUnhorsePower.Value && target is Player victim && victim != player && player.IsPVPEnabled() && victim.IsPVPEnabled() && victim.m_nview != null && victim.m_nview.IsValid()) {
				victim.m_nview.InvokeRPC(UnhorseRpc, hit.m_dir, power);
			}
		}
	}

	[CanBeNull]
	private static Character LanceTarget(Player player, [CanBeNull] Collider collider, [CanBeNull] GameObject mount)
	{
		GameObject hitObject = collider != null ? Projectile.FindHitObject(collider) : null;
		if (hitObject == null || hitObject == player.gameObject || hitObject == mount) {
			return null;
		}

		Character character = hitObject.GetComponent<Character>();
		if (character is null || character.IsTamed()) {
			return null;
		}

		bool hostile = BaseAI.IsEnemy(player, character) || character.GetBaseAI() is { } ai && ai.IsAggravatable();
		if (!hostile && !player.IsPVPEnabled()) {
			return null;
		}

		return character;
	}

	/// <summary>
	/// Builds a player hit from the weapon's shared data and scales the weapon damage by
	/// damageScale and a random skill factor. It then applies the hit, plays the hit effect facing
	/// back along the strike, raises the skill, and wears durability down, never below zero. The
	/// hit is returned so the caller can reuse its direction.
	/// </summary>
	private static HitData LanceHit(Player player, ItemDrop.ItemData weapon, Character character, Collider collider, Vector3 tip, Vector3 dir, float damageScale, float push, float stagger)
	{
		ItemDrop.ItemData.SharedData shared = weapon.m_shared;
		HitData hit = new()
		{
			m_pushForce = push,
			m_backstabBonus = shared.m_backstabBonus,
			m_staggerMultiplier = stagger,
			m_dodgeable = shared.m_dodgeable,
			m_blockable = shared.m_blockable,
			m_toolTier = (short)shared.m_toolTier,
			m_skill = shared.m_skillType,
			m_skillRaiseAmount = shared.m_attack.m_raiseSkillAmount,
			m_point = collider.bounds.ClosestPoint(tip),
			m_dir = dir,
			m_hitType = HitData.HitType.PlayerHit,
		};
		hit.m_damage = weapon.GetDamage();
		hit.m_damage.Modify(damageScale * player.GetRandomSkillFactor(shared.m_skillType));
		hit.SetAttacker(player);
		character.Damage(hit);
		shared.m_hitEffect.Create(hit.m_point, Quaternion.LookRotation(-hit.m_dir), null, 1f, -1, default);
		player.RaiseSkill(shared.m_skillType, shared.m_attack.m_raiseSkillAmount);
		if (shared.m_useDurability) {
			weapon.m_durability = Mathf.Max(0f, weapon.m_durability - shared.m_useDurabilityDrain);
		}

		return hit;
	}

	// The on-foot lance charge (secondary attack) hits once per target until the stab itself triggers.
	private static void FootChargeStrike(Player player, Rider rider)
	{
		// Any break in a secondary attack with a lance ends the charge, so the next charge starts
		// fresh.
		if (!player.InAttack() || !player.m_currentAttackIsSecondary || !HoldsLance(player)) {
			rider.Charging = false;
			return;
		}

		// On the first frame of a charge, the stab flag and the set of hit targets are reset.
		if (!rider.Charging) {
			rider.Charging = true;
			rider.ChargeStabbed = false;
			rider.ChargeHits.Clear();
		}

		// After the attack trigger fires (ChargeStabPatch), contact hits stop; with both damage
		// and push at zero there is nothing to deal.
		if (rider.ChargeStabbed || LanceChargeDamage.Value <= 0f && LanceChargePush.Value <= 0f) {
			return;
		}

		ItemDrop.ItemData weapon = player.GetRightItem();
		GameObject instance = player.m_visEquipment != null ? player.m_visEquipment.m_rightItemInstance : null;
		Transform tip = instance != null ? instance.transform.Find("tip") : null;
		if (weapon == null || tip == null || weapon.m_shared.m_useDurability && weapon.m_durability <= 0f) {
			return;
		}

		Vector3 grip = instance.transform.position;
		if (s_lanceMask == 0) {
			s_lanceMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "piece_nonsolid", "character", "character_net", "character_ghost", "hitbox", "character_noenv", "vehicle");
		}

		// A wider capsule, radius 0.45, covering the tip end of the shaft up to 70% of the way
		// toward the grip.
		int count = Physics.OverlapCapsuleNonAlloc(Vector3.Lerp(tip.position, grip, 0.7f), tip.position, LanceHitRadius * 1.5f, s_lanceOverlap, s_lanceMask, QueryTriggerInteraction.UseGlobal);
		Vector3 forward = player.transform.forward;
		for (int i = 0; i < count; ++i) {
			Collider collider = s_lanceOverlap[i];
			Character target = LanceTarget(player, collider, null);
			// HashSet.Add returns false for a repeat, so each target is hit at most once per
			// charge.
			if (target is not null && rider.ChargeHits.Add(target.gameObject.GetInstanceID())) {
				// Targets are pushed forward and 0.6 toward the side they stand on, which shoves
				// them out of the charge's path.
				float side = Vector3.Dot(target.transform.position - player.transform.position, player.transform.right) >= 0f ? 1f : -1f;
				Vector3 dir = (forward + player.transform.right * (0.6f * side)).normalized;
				LanceHit(player, weapon, target, collider, tip.position, dir, LanceChargeDamage.Value, weapon.m_shared.m_attackForce * LanceChargePush.Value, weapon.m_shared.m_secondaryAttack.m_staggerMultiplier);
			}
		}
	}

	/// <summary>
	/// Runs on the victim's copy. Only the owner acts, and only while still seated on a saddle; it
	/// detaches the player, then pushes horizontally. Power 1.5 gives a push of 18; power 3 is
	/// capped at 2 and gives 24.
	/// </summary>
	private static void Unhorse(Player player, Vector3 dir, float power)
	{
		if (!player.m_nview.IsOwner() || !player.IsAttached() || player.GetDoodadController() is not Sadle) {
			return;
		}

		player.AttachStop();
		dir.y = 0f;
		// A near-vertical direction leaves no horizontal component, so there is no push.
		if (dir.sqrMagnitude > 0.0001f) {
			player.ApplyPushback(dir.normalized, UnhorsePush * Mathf.Min(power, 2f));
		}
	}

	/// <summary>
	/// Length of the lowering clip, or 0.5 s if the clip is missing or has zero length.
	/// </summary>
	private static float LanceMoveTime() => s_clips.TryGetValue(LanceLowerClip, out AnimationClip clip) && clip.length > 0f ? clip.length : 0.5f;

	/// <summary>
	/// Normalized time at which to re-enter the ride state after a stage change. During a move it
	/// is the fraction done; otherwise it is the move time as a fraction of the lance canter clip,
	/// wrapped into 0..1, so a 0.5 s move and a 2 s canter give 0.25.
	/// </summary>
	private static float LanceRideTime(Rider rider)
	{
		float moveTime = LanceMoveTime();
		if (rider.LanceStage is LanceStage.Lowering or LanceStage.Raising) {
			return Mathf.Clamp01(rider.LanceTime / moveTime);
		}

		if (!s_clips.TryGetValue(RidePoseName("Riding_Canter", "Lance"), out AnimationClip canter) || !(canter.length > 0f)) {
			return 0f;
		}

		return moveTime / canter.length % 1f;
	}

	/// <summary>
	/// True when the player rides a combat mount and has something to fight with from the saddle;
	/// the two external attack patches stand down only then.
	/// </summary>
	private static bool RiderFights([CanBeNull] Player player) => player != null && Enabled.Value && IsRidingMount(player) &&
		(HoldsLance(player) || HasMountedAttack(player, false) || HasMountedAttack(player, true));

	/// <summary>
	/// Per-mount pose and reach settings. The angle fields are degrees passed to AngleAxis, and
	/// SeatHeight and SeatForward are offsets along the body's up and forward axes. Hash is the
	/// stable hash of the name and is the value the owner syncs.
	/// </summary>
	internal sealed class MountSeat
	{
		public readonly string Name;
		public readonly int Hash;
		public float LegsOut;
		public float ThighsDown;
		public float KneeBend;
		public float FeetOut;
		public float SeatHeight;
		public float SeatForward;
		public float SeatTilt;
		public float LeanForward;
		public bool KeepRidingAnimation;
		public float MeleeReach;
		public float PickupReach;

		public MountSeat(string name)
		{
			Name = name;
			Hash = name.GetStableHashCode();
		}

		/// <summary>
		/// False when every pose field is zero, so AimTwistPatch can skip ApplySeat; the reach
		/// fields and KeepRidingAnimation do not count.
		/// </summary>
		public bool Adjusts => LegsOut != 0f || ThighsDown != 0f || KneeBend != 0f || FeetOut != 0f || SeatHeight != 0f || SeatForward != 0f || SeatTilt != 0f || LeanForward != 0f;
	}

	private sealed class MountOf
	{
		public bool Combat;
		[CanBeNull] public MountSeat Seat;
		/// <summary>
		/// -1 never equals s_mountsVersion, which starts at zero and only grows, so the first
		/// lookup always computes.
		/// </summary>
		public int Version = -1;
	}

	/// <summary>
	/// Clips holds the source clip names, and UpdateFamilies sets Available; Enabled and Reach stay
	/// null unless assigned.
	/// </summary>
	internal sealed class WeaponFamily
	{
		public readonly string Name;
		public readonly string Description;
		public readonly string[] Clips;
		[CanBeNull] public ConfigEntry<bool> Enabled;
		[CanBeNull] public ConfigEntry<float> Reach;
		public bool Original;
		public bool Available;
		public bool Melee => DefaultReach >= 0f;
		public float DefaultReach = -1f;

		public WeaponFamily(string name, string description, params string[] clips)
		{
			Name = name;
			Description = description;
			Clips = clips;
		}
	}

	/// <summary>
	/// Per-player state kept in a weak table and used on owner and remote copies alike. It holds
	/// the aim blend, the pose bookkeeping for the seat and the aim, the lance stages and
	/// cooldowns, and the on-foot charge flags.
	/// </summary>
	private sealed class Rider
	{
		[CanBeNull] public RuntimeAnimatorController Original;
		public bool Mounted;
		public bool HoldingAttach;
		public float AimWeight;
		public float AimYaw;
		public float AimPitch;
		public float AimHeading;
		public float ChestYaw;
		public bool Wrote;
		public float ClothScanTimer;
		[CanBeNull] public int[] GoodStates;
		[CanBeNull] public float[] GoodTimes;
		[CanBeNull] public Behaviour PausedPoseDriver;
		[CanBeNull] public string Variant;
		public bool Lance;
		public LanceStage LanceStage;
		public float LanceTime;
		public bool LanceInput;
		public bool LanceExhausted;
		[CanBeNull] public MountSeat Seat;
		public int RideParam;
		public bool KeepRide;
		public int RideBool;
		public int RideState;
		[CanBeNull] public RuntimeAnimatorController FootOriginal;
		public bool Charging;
		public bool ChargeStabbed;
		public Vector3 AnimatedHips;
		public Vector3 WrittenHips;

		/// <summary>
		/// The mount has its own attach animation, but the seat does not keep it, so the rider is
		/// shown in the lox ride instead.
		/// </summary>
		public bool Redirected => RideParam != 0 && !KeepRide;

		/// <summary>
		/// Indexed in the same order as PoseBones.
		/// </summary>
		public readonly Quaternion[] AnimatedLocal = new Quaternion[PoseBones.Length];
		public readonly Quaternion[] WrittenLocal = new Quaternion[PoseBones.Length];
		public readonly Dictionary<Cloth, (float velocity, float acceleration)> CalmedCloth = new();
		public readonly List<Renderer> HiddenCape = new();
		public readonly Dictionary<int, float> LanceHits = new();
		public readonly HashSet<int> ChargeHits = new();
	}

	// Bones whose pose the seat and the aim write each frame.
	[NotNull]
	private static readonly HumanBodyBones[] PoseBones =
	{
		HumanBodyBones.Hips, HumanBodyBones.LeftUpperLeg, HumanBodyBones.RightUpperLeg, HumanBodyBones.LeftLowerLeg, HumanBodyBones.RightLowerLeg,
		HumanBodyBones.Spine, HumanBodyBones.Chest, HumanBodyBones.UpperChest,
		HumanBodyBones.Head,
	};

	/// <summary>
	/// Marks the stab of an on-foot lance charge, after which FootChargeStrike deals no more
	/// contact hits until the charge ends.
	/// </summary>
	[HarmonyPatch(typeof(Attack), nameof(Attack.OnAttackTrigger))]
	private static class ChargeStabPatch
	{
		private static void Prefix(Attack __instance)
		{
			if (__instance.m_character is Player player && s_riders.TryGetValue(player, out Rider rider) && rider.Charging) {
				rider.ChargeStabbed = true;
			}
		}
	}

	/// <summary>
	/// Registers the unhorse RPC on every player that has a ZDO, so any machine can send it to that
	/// player.
	/// </summary>
	[HarmonyPatch(typeof(Player), nameof(Player.Awake))]
	private static class PlayerAwakePatch
	{
		private static void Postfix(Player __instance)
		{
			if (__instance.m_nview == null || __instance.m_nview.GetZDO() == null) {
				return;
			}

			__instance.m_nview.Register<Vector3, float>(UnhorseRpc, (_, dir, power) => Unhorse(__instance, dir, power));
		}
	}

	/// <summary>
	/// Runs Tick after each player's own update, for local and remote players alike.
	/// </summary>
	[HarmonyPatch(typeof(Player), nameof(Player.Update))]
	private static class PlayerUpdatePatch
	{
		private static void Postfix(Player __instance) => Tick(__instance);
	}

	// Mounted attack input is held back from the vanilla attached check and handed back afterwards;
	// a held lance turns the attack input into couching.
	[HarmonyPatch(typeof(Player), nameof(Player.SetControls))]
	private static class SetControlsPatch
	{
		private static void Prefix(Player __instance, ref bool attack, ref bool attackHold, ref bool secondaryAttack, ref bool secondaryAttackHold, out (bool attack, bool attackHold, bool secondary, bool secondaryHold)? __state)
		{
			// Stays null unless input was held back here, so in every other case the postfix
			// changes nothing.
			__state = null;
			if (!Enabled.Value || !IsRidingMount(__instance)) {
				return;
			}

			// With a lance, all attack input is swallowed: primary or held primary becomes the
			// couch input, secondary input is dropped, and exhaustion stays set until primary is
			// released.
			if (HoldsLance(__instance)) {
				Rider rider = s_riders.GetOrCreateValue(__instance);
				bool input = attack || attackHold;
				if (!input) {
					rider.LanceExhausted = false;
				}

				rider.LanceInput = input && !rider.LanceExhausted;
				attack = attackHold = secondaryAttack = secondaryAttackHold = false;
				return;
			}

			bool primary = (attack || attackHold) && HasMountedAttack(__instance, false);
			bool secondary = (secondaryAttack || secondaryAttackHold) && HasMountedAttack(__instance, true);
			if (!primary && !secondary) {
				return;
			}

			// Only the flags removed here are remembered; a tap of primary with a mounted attack
			// saves (true, false, false, false).
			__state = (primary && attack, primary && attackHold, secondary && secondaryAttack, secondary && secondaryAttackHold);
			if (primary) {
				attack = attackHold = false;
			}

			if (secondary) {
				secondaryAttack = secondaryAttackHold = false;
			}
		}

		private static void Postfix(Player __instance, (bool attack, bool attackHold, bool secondary, bool secondaryHold)? __state)
		{
			// Restored only if still attached, and ORed in, so nothing the game set is cleared.
			if (__state is not { } held || !__instance.IsAttached()) {
				return;
			}

			__instance.m_attack |= held.attack;
			__instance.m_attackHold |= held.attackHold;
			__instance.m_secondaryAttack |= held.secondary;
			__instance.m_secondaryAttackHold |= held.secondaryHold;
		}
	}

	/// <summary>
	/// Targets an external mount-attack controller's Update when that type can be found by name;
	/// Prepare skips the patch when it cannot. The update is skipped while the local player fights
	/// from the saddle.
	/// </summary>
	[HarmonyPatch]
	private static class BetterRidingMountAttackPatch
	{
		[CanBeNull]
		private static MethodBase Target => AccessTools.TypeByName("BetterRiding.Behaviour.MountAttackController") is { } type ? AccessTools.Method(type, "Update") : null;

		private static bool Prepare() => Target != null;

		private static MethodBase TargetMethod() => Target;

		private static bool Prefix() => !RiderFights(Player.m_localPlayer);
	}

	/// <summary>
	/// Targets an external attack-restricting prefix, found by name, and skips it for a player who
	/// fights from the saddle.
	/// </summary>
	[HarmonyPatch]
	private static class BetterRidingRestrictAttackPatch
	{
		[CanBeNull]
		private static MethodBase Target => AccessTools.TypeByName("BetterRiding.Behaviour.MountAttackController+Ygg_RestrictPlayerAttack") is { } type ? AccessTools.Method(type, "Prefix") : null;

		private static bool Prepare() => Target != null;

		private static MethodBase TargetMethod() => Target;

		private static bool Prefix(Player __0) => !RiderFights(__0);
	}

	/// <summary>
	/// Sets s_seatedAttacker for the span of the call so CanMovePatch can let it through; the
	/// finalizer clears it even when the call throws.
	/// </summary>
	[HarmonyPatch(typeof(Humanoid), nameof(Humanoid.StartAttack))]
	private static class StartAttackPatch
	{
		private static void Prefix(Humanoid __instance, bool secondaryAttack)
		{
			if (Enabled.Value && __instance is Player player && IsRidingMount(player) && HasMountedAttack(player, secondaryAttack)) {
				s_seatedAttacker = player;
			}
		}

		private static void Finalizer() => s_seatedAttacker = null;
	}

	/// <summary>
	/// Marks a mounted player drawing a standard bow for the span of the call, so that inside it
	/// IsAttached returns false for that player.
	/// </summary>
	[HarmonyPatch(typeof(Player), nameof(Player.UpdateAttackBowDraw))]
	private static class UpdateAttackBowDrawPatch
	{
		private static void Prefix(Player __instance, ItemDrop.ItemData weapon)
		{
			if (Enabled.Value && IsRidingMount(__instance) && weapon.m_shared.m_attack.m_drawAnimationState == BowDrawState) {
				s_drawingRider = __instance;
			}
		}

		private static void Finalizer() => s_drawingRider = null;
	}

	[HarmonyPatch(typeof(Player), nameof(Player.IsAttached))]
	private static class IsAttachedPatch
	{
		private static void Postfix(Player __instance, ref bool __result)
		{
			if (__instance == s_drawingRider) {
				__result = false;
			}
		}
	}

	/// <summary>
	/// For mounted players, sets both feet's IK weights to zero and skips the game's foot IK, so
	/// foot IK does not pull against the seat pose.
	/// </summary>
	[HarmonyPatch(typeof(CharacterAnimEvent), nameof(CharacterAnimEvent.UpdateFootIK))]
	private static class UpdateFootIKPatch
	{
		private static bool Prefix(CharacterAnimEvent __instance)
		{
			if (!IsMounted(__instance.m_character)) {
				return true;
			}
			foreach (CharacterAnimEvent.Foot foot in __instance.m_feets) {
				__instance.m_animator.SetIKPositionWeight(foot.m_ikHandle, 0f);
				__instance.m_animator.SetIKRotationWeight(foot.m_ikHandle, 0f);
				foot.m_ikWeight = 0f;
			}
			return false;
		}
	}

	// After the animator: seat adjustments, then the aim twist, remembering what was written.
	[HarmonyPatch(typeof(CharacterAnimEvent), nameof(CharacterAnimEvent.CustomLateUpdate))]
	private static class AimTwistPatch
	{
		private static void Postfix(CharacterAnimEvent __instance, float deltaTime)
		{
			if (__instance.m_character is not Player player || !s_riders.TryGetValue(player, out Rider rider) || !rider.Mounted) {
				return;
			}

			Animator animator = __instance.m_animator;
			RestoreAnimatedPose(animator, rider);
			// KeepRide riders use the mount's own riding animation, so no seat adjustments are
			// applied to them.
			if (!rider.KeepRide && rider.Seat is { Adjusts: true } seat) {
				ApplySeat(animator, AimBasis(player), seat);
			}

			Aim(__instance, player, rider, animator, deltaTime);
			// Recording after every write lets next frame's RestoreAnimatedPose tell which bones
			// the animator left untouched.
			for (int i = 0; i < PoseBones.Length; ++i) {
				Transform bone = animator.GetBoneTransform(PoseBones[i]);
				if (bone != null) {
					rider.WrittenLocal[i] = bone.localRotation;
				}
			}

			Transform hips = animator.GetBoneTransform(HumanBodyBones.Hips);
			if (hips != null) {
				rider.WrittenHips = hips.localPosition;
			}

			rider.Wrote = true;
		}

		/// <summary>
		/// Moves the hips by the seat height and forward offset and tilts them about the body's
		/// right axis. It splits the lean between spine and chest (a 10° lean gives 5° each, or all
		/// 10° to the spine when there is no chest), then poses each leg.
		/// </summary>
		private static void ApplySeat(Animator animator, Transform body, MountSeat seat)
		{
			Transform hips = animator.GetBoneTransform(HumanBodyBones.Hips);
			if (hips != null) {
				hips.position += body.up * seat.SeatHeight + body.forward * seat.SeatForward;
			}

			if (hips != null && seat.SeatTilt != 0f) {
				hips.rotation = Quaternion.AngleAxis(seat.SeatTilt, body.right) * hips.rotation;
			}

			if (seat.LeanForward != 0f) {
				Transform spine = animator.GetBoneTransform(HumanBodyBones.Spine);
				Transform chest = animator.GetBoneTransform(HumanBodyBones.Chest);
				float share = chest != null ? 0.5f : 1f;
				if (spine != null) {
					spine.rotation = Quaternion.AngleAxis(seat.LeanForward * share, body.right) * spine.rotation;
				}

				if (chest != null) {
					chest.rotation = Quaternion.AngleAxis(seat.LeanForward * share, body.right) * chest.rotation;
				}
			}

			Leg(animator, HumanBodyBones.LeftUpperLeg, HumanBodyBones.LeftLowerLeg, HumanBodyBones.LeftFoot, -body.right, body, seat);
			Leg(animator, HumanBodyBones.RightUpperLeg, HumanBodyBones.RightLowerLeg, HumanBodyBones.RightFoot, body.right, body, seat);
		}

		/// <summary>
		/// Rotates the thigh down about the body's right axis, spreads it outward, and rolls the
		/// leg about the thigh to turn the foot out; then it bends the knee about its hinge.
		/// Directions are measured again after each step, because moving the thigh moves the knee
		/// and foot.
		/// </summary>
		private static void Leg(Animator animator, HumanBodyBones upperBone, HumanBodyBones lowerBone, HumanBodyBones footBone, Vector3 outward, Transform body, MountSeat seat)
		{
			Transform upper = animator.GetBoneTransform(upperBone);
			Transform lower = animator.GetBoneTransform(lowerBone);
			Transform foot = animator.GetBoneTransform(footBone);
			if (upper == null || lower == null || foot == null) {
				return;
			}

			if (seat.ThighsDown != 0f) {
				upper.rotation = Quaternion.AngleAxis(seat.ThighsDown, body.right) * upper.rotation;
			}

			Vector3 thigh = (lower.position - upper.position).normalized;
			Vector3 spreadAxis = Vector3.Cross(thigh, outward);
			// Skipped when the thigh points along the outward axis, where the cross product
			// vanishes.
			if (seat.LegsOut != 0f && spreadAxis.sqrMagnitude > 1e-06f) {
				upper.rotation = Quaternion.AngleAxis(seat.LegsOut, spreadAxis.normalized) * upper.rotation;
			}

			thigh = (lower.position - upper.position).normalized;
			Vector3 shin = (foot.position - lower.position).normalized;
			if (seat.FeetOut != 0f) {
				// The sign follows the way the knee bends relative to outward, so the same FeetOut
				// turns the feet outward on both mirrored legs.
				float sign = Vector3.Dot(Vector3.Cross(thigh, shin), outward) >= 0f ? 1f : -1f;
				upper.rotation = Quaternion.AngleAxis(seat.FeetOut * sign, thigh) * upper.rotation;
			}

			if (seat.KneeBend != 0f) {
				thigh = (lower.position - upper.position).normalized;
				shin = (foot.position - lower.position).normalized;
				Vector3 kneeAxis = Vector3.Cross(thigh, shin);
				// A straight leg has no hinge axis, so the body's right axis is used.
				if (kneeAxis.sqrMagnitude < 1e-06f) {
					kneeAxis = body.right;
				}

				lower.rotation = Quaternion.AngleAxis(seat.KneeBend, kneeAxis.normalized) * lower.rotation;
			}
		}

		/// <summary>
		/// Moves the aim weight toward 1 while any aim mode is active and toward 0 otherwise, then
		/// computes the target yaw and pitch for the mode and spreads them over the spine chain.
		/// The owner aims with its look direction, and remote copies with the synced head look
		/// direction.
		/// </summary>
		private static void Aim(CharacterAnimEvent __instance, Player player, Rider rider, Animator animator, float deltaTime)
		{
			AimMode mode = rider.Lance ? AimMode.Lance : AimModeOf(animator);
			float step = AimBlendTime.Value > 0f ? deltaTime / AimBlendTime.Value : 1f;
			// With AimBlendTime 0.2 at 60 fps, the step is about 0.083, so full weight is reached
			// after 12 frames.
			rider.AimWeight = Mathf.MoveTowards(rider.AimWeight, mode != AimMode.None ? 1f : 0f, step);
			bool local = player.m_nview.IsOwner();
			Vector3 look = local ? player.GetLookDir() : __instance.m_headLookDir;
			if (rider.AimWeight <= 0f || look == Vector3.zero) {
				return;
			}

			Transform basis = AimBasis(player);
			Transform leftHand = animator.GetBoneTransform(HumanBodyBones.LeftHand);
			Transform rightHand = animator.GetBoneTransform(HumanBodyBones.RightHand);
			AnimatorStateInfo state = animator.GetCurrentAnimatorStateInfo(0);
			float blend = local ? 1f : 1f - Mathf.Exp(-AimSmoothing * deltaTime);

			// The owner turns at the configured speed; remote riders follow the synced look smoothly.
			float Approach(float current, float target)
			{
				if (!local || !(BodyTurnSpeed.Value > 0f)) {
					return Mathf.Lerp(current, target, blend);
				}

				return Mathf.MoveTowards(current, target, BodyTurnSpeed.Value * deltaTime);
			}

			// Lance yaw and pitch use their own limits and no shoulder correction, and the heading
			// equals the yaw.
			if (mode == AimMode.Lance) {
				Vector3 dir = basis.InverseTransformDirection(look);
				float yaw = Mathf.Atan2(dir.x, dir.z) * Mathf.Rad2Deg;
				float pitch = Mathf.Atan2(dir.y, new Vector2(dir.x, dir.z).magnitude) * Mathf.Rad2Deg;
				rider.AimYaw = Approach(rider.AimYaw, Mathf.Clamp(yaw, -LanceTurnLeft.Value, LanceTurnRight.Value));
				rider.AimPitch = Approach(rider.AimPitch, Mathf.Clamp(pitch, -LancePitch.Value, LancePitch.Value));
				rider.AimHeading = rider.AimYaw;
			} else if (mode is AimMode.Ready or AimMode.Throw or AimMode.Ranged or AimMode.Melee) {
				// In a ready stance, the chest's own yaw is tracked outside transitions and
				// subtracted from the target, so the twist closes the gap to the look instead of
				// adding to the stance's turn.
				if (mode == AimMode.Ready && !animator.IsInTransition(0)) {
					rider.ChestYaw = Mathf.LerpAngle(rider.ChestYaw, ChestYaw(animator, basis), 1f - Mathf.Exp(-ChestYawSmoothing * deltaTime));
				}

				ClampAim(basis, look, out float yaw, out float pitch);
				// Throw and melee scale the clamped angles by their own factor, so MeleeTurn 0.5
				// with a 60° look gives 30°; ranged uses the full angle.
				float turn = mode switch
				{
					AimMode.Throw => ThrowTurn.Value,
					AimMode.Ranged => 1f,
					_ => MeleeTurn.Value,
				};
				// A ready stance turns but does not tilt.
				if (mode == AimMode.Ready) {
					pitch = 0f;
				}

				// A throw ignores the chest offset.
				float chest = mode == AimMode.Throw ? 0f : rider.ChestYaw;
				rider.AimYaw = Approach(rider.AimYaw, Mathf.DeltaAngle(chest, yaw * turn));
				rider.AimPitch = Approach(rider.AimPitch, pitch * turn);
				rider.AimHeading = yaw * turn;
			} else if (leftHand != null && rightHand != null && state.fullPathHash == s_bowAimState && !animator.IsInTransition(0)) {
				Vector3 draw = basis.InverseTransformDirection(leftHand.position - rightHand.position);
				float drawYaw = Mathf.Atan2(draw.x, draw.z) * Mathf.Rad2Deg;
				float drawPitch = Mathf.Atan2(draw.y, new Vector2(draw.x, draw.z).magnitude) * Mathf.Rad2Deg;
				ClampAim(basis, look, out float yaw, out float pitch);
				rider.AimYaw = Approach(rider.AimYaw, Mathf.DeltaAngle(drawYaw, yaw));
				rider.AimPitch = Approach(rider.AimPitch, pitch - drawPitch);
				rider.AimHeading = yaw;
			}

			// Weighted angles, so at a weight of 0.5 the twist is half as strong while blending in
			// or out.
			float yawAngle = rider.AimYaw * rider.AimWeight;
			float pitchAngle = rider.AimPitch * rider.AimWeight;
			// Shares are renormalized over the bones the rig has; without UpperChest, the spine
			// and chest each take 0.5.
			float total = 0f;
			foreach ((HumanBodyBones bone, float weight) in TwistChain) {
				if (animator.GetBoneTransform(bone) != null) {
					total += weight;
				}
			}

			if (total <= 0f) {
				return;
			}

			// Pitch turns about the body's right axis rotated to the aim heading, so looking up
			// while turned sideways tilts the chest toward the look instead of rolling it.
			Vector3 pitchAxis = Quaternion.AngleAxis(rider.AimHeading, basis.up) * basis.right;
			foreach ((HumanBodyBones bone, float weight) in TwistChain) {
				Transform boneTransform = animator.GetBoneTransform(bone);
				if (boneTransform != null) {
					float share = weight / total;
					boneTransform.rotation = Quaternion.AngleAxis(-pitchAngle * share, pitchAxis) * Quaternion.AngleAxis(yawAngle * share, basis.up) * boneTransform.rotation;
				}
			}
		}
	}

	// The head look fades out while the aim twist takes over.
	[HarmonyPatch(typeof(CharacterAnimEvent), nameof(CharacterAnimEvent.UpdateLookat))]
	private static class UpdateLookatPatch
	{
		private static void Postfix(CharacterAnimEvent __instance)
		{
			if (__instance.m_character is not Player player || !s_riders.TryGetValue(player, out Rider rider) || !rider.Mounted || rider.AimWeight <= 0f) {
				return;
			}

			// Only the overall weight changes; the body weight is zero and the head, eye and clamp
			// values are the game's own.
			__instance.m_animator.SetLookAtWeight(__instance.m_lookAtWeight * (1f - rider.AimWeight), 0f, __instance.m_headLookWeight, __instance.m_eyeLookWeight, __instance.m_lookClamp);
		}
	}

	[HarmonyPatch(typeof(Player), nameof(Player.AutoPickup))]
	private static class AutoPickupPatch
	{
		/// <summary>
		/// Adds the global bonus and the seat's bonus to the pickup range for the span of the call
		/// and saves the old range; the finalizer restores it even if the call throws.
		/// </summary>
		[HarmonyPriority(Priority.First)]
		private static void Prefix(Player __instance, out float __state)
		{
			__state = __instance.m_autoPickupRange;
			if (Enabled.Value && IsRidingMount(__instance)) {
				__instance.m_autoPickupRange += PickupReach.Value + (RiderSeat(__instance)?.PickupReach ?? 0f);
			}
		}

		[HarmonyPriority(Priority.First)]
		private static void Finalizer(Player __instance, float __state)
		{
			__instance.m_autoPickupRange = __state;
		}
	}

	// Missiles leave from the drawing or throwing hand, along the clamped aim.
	[HarmonyPatch(typeof(Attack), nameof(Attack.GetProjectileSpawnPoint))]
	private static class GetProjectileSpawnPointPatch
	{
		/// <summary>
		/// Replaces the aim with the clamped one and moves the spawn point to the left hand for bow
		/// draws, or the right hand otherwise, 0.4 m ahead along the aim. A spear throw scales only
		/// the yaw by ThrowTurn. Other attacks clamp the character's aim when they use character
		/// facing, and otherwise clamp the aim they were given.
		/// </summary>
		private static void Postfix(Attack __instance, ref Vector3 spawnPoint, ref Vector3 aimDir)
		{
			if (__instance.m_character is not Player player || !Enabled.Value || !IsRidingMount(player)) {
				return;
			}

			Transform basis = AimBasis(player);
			if (__instance.m_attackAnimation == "spear_throw") {
				ClampAim(basis, player.GetLookDir(), out float yaw, out float pitch);
				aimDir = basis.rotation * (Quaternion.Euler(-pitch, yaw * ThrowTurn.Value, 0f) * Vector3.forward);
			} else {
				aimDir = ClampAim(basis, __instance.m_useCharacterFacing ? player.GetAimDir(spawnPoint) : aimDir, out _, out _);
			}

			Transform hand = player.m_animator.GetBoneTransform(__instance.m_bowDraw ? HumanBodyBones.LeftHand : HumanBodyBones.RightHand);
			// If the rig lacks the hand bone, the game's spawn point stays, but the aim is still
			// clamped.
			if (hand == null) {
				return;
			}

			spawnPoint = hand.position + aimDir.normalized * MountedProjectileLead;
		}
	}

	[HarmonyPatch(typeof(Attack), nameof(Attack.GetMeleeAttackDir))]
	private static class GetMeleeAttackDirPatch
	{
		/// <summary>
		/// Melee direction uses the bow yaw limits but its own pitch limits, MeleeAimDown below and
		/// MeleeAimUp above; with limits of 30 and 20, a look 45° down becomes 30° down.
		/// </summary>
		private static void Postfix(Attack __instance, ref Vector3 attackDir)
		{
			if (__instance.m_character is not Player player || !Enabled.Value || !IsRidingMount(player)) {
				return;
			}

			Transform basis = AimBasis(player);
			ClampAim(basis, player.GetLookDir(), out float yaw, out _);
			Vector3 look = basis.InverseTransformDirection(player.GetLookDir());
			float pitch = Mathf.Clamp(Mathf.Atan2(look.y, new Vector2(look.x, look.z).magnitude) * Mathf.Rad2Deg, -MeleeAimDown.Value, MeleeAimUp.Value);
			attackDir = basis.rotation * (Quaternion.Euler(-pitch, yaw, 0f) * Vector3.forward);
		}
	}

	[HarmonyPatch(typeof(Attack), nameof(Attack.Start))]
	private static class AttackStartPatch
	{
		/// <summary>
		/// At the start of a mounted attack, the player and its rigidbody are turned to the attach
		/// point's rotation, so the attack starts facing the mount's heading.
		/// </summary>
		private static void Postfix(Humanoid character, Rigidbody body)
		{
			if (character is not Player player || !Enabled.Value || !IsRidingMount(player) || player.m_attachPoint == null) {
				return;
			}

			player.transform.rotation = player.m_attachPoint.rotation;
			if (body != null) {
				body.rotation = player.m_attachPoint.rotation;
			}
		}
	}

	[HarmonyPatch(typeof(Character), nameof(Character.RPC_Damage))]
	private static class RPC_DamagePatch
	{
		/// <summary>
		/// Scales incoming damage on the receiving copy: a player riding a combat mount by
		/// PlayerDamageTaken, and the horse, while its saddle has a valid user, by
		/// HorseDamageTaken. A scale of 0.5 halves the hit, and a scale within float tolerance of 1
		/// leaves the hit untouched. Other mounts keep full damage.
		/// </summary>
		private static void Prefix(Character __instance, HitData hit)
		{
			if (!Enabled.Value) {
				return;
			}

			float scale = 1f;
			if (__instance is Player player) {
				if (IsRidingMount(player)) {
					scale = PlayerDamageTaken.Value;
				}
			} else if (__instance.gameObject.name.Contains(HorsePrefabName)) {
				if (__instance.GetComponentInChildren<Sadle>() is { } sadle && sadle.HaveValidUser()) {
					scale = HorseDamageTaken.Value;
				}
			}

			if (!Mathf.Approximately(scale, 1f)) {
				hit.ApplyModifier(scale);
			}
		}
	}

	[HarmonyPatch(typeof(ZSyncAnimation), nameof(ZSyncAnimation.RPC_SetTrigger))]
	private static class RPC_SetTriggerPatch
	{
		/// <summary>
		/// Runs after other patches. When a trigger arrives while a foreign controller has replaced
		/// the mounted override, the override is put back and the trigger is set again, because
		/// SetController does not carry triggers over.
		/// </summary>
		[HarmonyPriority(Priority.Last)]
		private static void Postfix(ZSyncAnimation __instance, string name)
		{
			Player player = __instance.GetComponent<Player>();
			if (player is null || !s_riders.TryGetValue(player, out Rider rider) || !rider.Mounted) {
				return;
			}

			Animator animator = player.m_animator;
			if (animator != null && ReclaimController(player, animator, rider)) {
				animator.SetTrigger(name);
			}
		}
	}

	[HarmonyPatch(typeof(FejdStartup), nameof(FejdStartup.Awake))]
	private static class CompatPatch
	{
		private static bool s_done;

		/// <summary>
		/// Runs once, at the first start-scene wake after Harmony has been assigned. It looks up an
		/// external bow pose driver type and an external controller-replacing method by full name,
		/// and gives that method a prefix that skips it for mounted players.
		/// </summary>
		private static void Postfix()
		{
			if (s_done || Harmony is null) {
				return;
			}

			s_done = true;
			s_windstrideDriver = FindType("QuickMod.BowString.BowDrawDriver");
			if (s_windstrideDriver != null) {
				s_logger?.LogInfo("Windstride's Bow Animations found: its bow poses are paused while riding an Odin Horse.");
			}

			MethodInfo replace = FindType("DualWield.DualWield")?.GetMethod("FastReplaceRAC", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
			if (replace == null) {
				return;
			}

			Harmony.Patch(replace, new HarmonyMethod(AccessTools.Method(typeof(CompatPatch), nameof(SkipWhileMounted))));
			s_logger?.LogInfo("DualWield found: its animation swaps are paused while riding an Odin Horse.");
		}

		/// <summary>
		/// Returning false from this prefix skips the replacement while the player is mounted, so
		/// the mounted override stays in place.
		/// </summary>
		private static bool SkipWhileMounted(Player player) => !IsMounted(player);

		[CanBeNull]
		private static Type FindType(string fullName)
		{
			foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies()) {
				Type type = assembly.GetType(fullName, false);
				if (type is not null) {
					return type;
				}
			}

			return null;
		}
	}

	[HarmonyPatch(typeof(Attack), nameof(Attack.DoMeleeAttack))]
	private static class DoMeleeAttackPatch
	{
		/// <summary>
		/// Adds the global reach bonus, the seat's reach and the weapon family's configured reach
		/// to the attack range for the span of the call; for example, 0.5 + 0.25 + 0.75 adds 1.5.
		/// The finalizer restores the saved range.
		/// </summary>
		private static void Prefix(Attack __instance, out float __state)
		{
			__state = __instance.m_attackRange;
			if (__instance.m_character is Player player && Enabled.Value && IsRidingMount(player)) {
				float familyReach = __instance.m_weapon != null ? FamilyOf(__instance.m_weapon, __instance)?.Reach?.Value ?? 0f : 0f;
				__instance.m_attackRange += MeleeReachBonus.Value + (RiderSeat(player)?.MeleeReach ?? 0f) + familyReach;
			}
		}

		private static void Finalizer(Attack __instance, float __state)
		{
			__instance.m_attackRange = __state;
		}
	}

	[HarmonyPatch(typeof(Humanoid), nameof(Humanoid.GetAimDir))]
	private static class GetAimDirPatch
	{
		/// <summary>
		/// Every aim direction the game asks of a mounted player is clamped to the bow limits
		/// around the attach point.
		/// </summary>
		private static void Postfix(Humanoid __instance, ref Vector3 __result)
		{
			if (__instance is Player player && Enabled.Value && IsRidingMount(player)) {
				__result = ClampAim(AimBasis(player), __result, out _, out _);
			}
		}
	}

	// A seated attacker may move while sitting on the mount and not staggering.
	[HarmonyPatch(typeof(Character), nameof(Character.CanMove))]
	private static class CanMovePatch
	{
		/// <summary>
		/// Only ever turns a false result to true, only for the seated attacker during StartAttack,
		/// and only while the current or next animation is the sitting one.
		/// </summary>
		private static void Postfix(Character __instance, ref bool __result)
		{
			if (__result || __instance != s_seatedAttacker) {
				return;
			}

			__result = !__instance.IsStaggering() && __instance.GetNextOrCurrentAnimHash() == Character.s_animatorTagSitting;
		}
	}

	[HarmonyPatch(typeof(Player), nameof(Player.AttachStop))]
	private static class AttachStopPatch
	{
		// Hands the attach animation back before the game clears it.
		private static void Prefix(Player __instance)
		{
			// There is nothing to hand back unless the ride bool was held off or redirected.
			if (!__instance.m_attached || !s_riders.TryGetValue(__instance, out Rider rider) || !rider.HoldingAttach && !rider.Redirected) {
				return;
			}

			if (!string.IsNullOrEmpty(__instance.m_attachAnimation)) {
				__instance.m_animator.SetBool(__instance.m_attachAnimation, true);
			}

			rider.HoldingAttach = false;
		}
	}

	/// <summary>
	/// Ready only turns, Bow follows the drawn bow, and Throw, Ranged and Melee take the clamped
	/// look scaled per mode. Lance has its own limits, and None fades the twist out.
	/// </summary>
	private enum AimMode
	{
		None,
		Ready,
		Bow,
		Throw,
		Ranged,
		Melee,
		Lance,
	}

	/// <summary>
	/// Lowering and Raising each last LanceMoveTime seconds; Raised is the default, and every mount
	/// change resets to it.
	/// </summary>
	private enum LanceStage
	{
		Raised,
		Lowering,
		Couched,
		Raising,
	}
}
