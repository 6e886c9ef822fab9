/*
 * Moves a hero missile or a smaller fragment each physics step, steering toward an optional
 * target. When it reaches a player or wall, it hands the hit to the owner's CombatState or applies
 * fragment damage. Launch and LaunchFragment spawn a missile locally and replicate the spawn by
 * RPC; receivers create a copy only for a living source they don't own. Every copy moves and
 * detects contact, but effects apply only on the owning client while its state is acting. A
 * missile destroys itself on timeout, on contact, when its source dies or the point changes, or
 * when the owner loses the ability.
 */
using System.Linq;
using Photon.Pun;
using UnboundLib;
using UnboundLib.Networking;
using UnityEngine;

namespace CyroTix {
/// <summary>A steering hero missile or fragment that resolves its hit on contact.</summary>
public sealed class HeroMissile : MonoBehaviour {
	private Player source, target, excluded;
	private CombatState sourceState;
	private bool fragment;
	private float fragmentDamage;
	private Ability id;
	private HeroRule rule;
	private Vector2 axis;
	private float dieAt;
	private int point;

	/// <summary>
	/// Destroys the owner's missiles. Passing Ability.Count removes every ability's missiles
	/// instead of one.
	/// </summary>
	internal static void ClearAdmin(Player owner, Ability only) {
		foreach (HeroMissile missile in FindObjectsOfType<HeroMissile>())
			if (missile.source == owner && (only == Ability.Count || missile.id == only))
				Destroy(missile.gameObject);
	}

	internal static void Launch(Player player, Ability id, HeroRule rule,
			Vector2 from, Vector2 aim, Player homing = null) {
		// An aim vector shorter than 0.1 is ignored, and the missile starts 0.46 units ahead of
		// the caster.
		if (aim.sqrMagnitude < 0.01f) return;
		Vector2 direction = aim.normalized;
		Vector2 muzzle = from + direction * 0.46f;
		Spawn(player, homing, id, rule, muzzle, direction);
		if (PhotonNetwork.InRoom && !PhotonNetwork.OfflineMode)
			NetworkingManager.RPC_Others(typeof(HeroMissile), nameof(Replicate), Plugin.Point,
				player.data.view.ViewID, homing ? homing.data.view.ViewID : -1,
				(int)id, muzzle, direction);
	}

	internal static void LaunchFragment(Player player, Ability id, Vector2 from,
			Vector2 direction, Player excluded = null, float damage = 12f, bool guide = false) {
		Vector2 axis = direction.normalized;
		// When guided, takes the first player from Combat.Nearby, other than the excluded one,
		// whose direction is within about 45 degrees of the axis (dot above 0.7).
		Player home = guide ? Combat.Nearby(player, from, 6f).Where(p => p != excluded &&
			Vector2.Dot(axis, ((Vector2)p.transform.position - from).normalized) > 0.7f)
			.FirstOrDefault() : null;
		Vector2 muzzle = from + axis * 0.38f;
		// Fragments carry no hero rule. SetFragment runs after Spawn, so it replaces the default
		// lifetime.
		Spawn(player, home, id, null, muzzle, axis).SetFragment(excluded, damage);
		if (PhotonNetwork.InRoom && !PhotonNetwork.OfflineMode)
			NetworkingManager.RPC_Others(typeof(HeroMissile), nameof(ReplicateFragment), Plugin.Point,
				player.data.view.ViewID, home ? home.data.view.ViewID : -1,
				excluded ? excluded.data.view.ViewID : -1, (int)id, muzzle, axis, damage);
	}

	[UnboundRPC]
	private static void ReplicateFragment(int point, int sourceId, int targetId, int excludedId,
			int ability, Vector2 origin, Vector2 axis, float damage) {
		// Rejects damage outside the range above 0 up to 20 and any axis that is not near unit
		// length. The negated comparisons also reject NaN.
		if (point != Plugin.Point || !Combat.Active || ability < 0 || ability >= (int)Ability.Count ||
			!(damage > 0f) || !(damage <= 20f) || !(axis.sqrMagnitude > 0.98f) || !(axis.sqrMagnitude < 1.02f)) return;
		var player = Combat.Find(sourceId);
		if (Combat.Alive(player) && !Combat.Owns(player))
			Spawn(player, Combat.Find(targetId), (Ability)ability, null, origin, axis)
				.SetFragment(Combat.Find(excludedId), damage);
	}

	private void SetFragment(Player skip, float damage) {
		excluded = skip;
		fragment = true;
		fragmentDamage = damage;
		// Fragment lifetime is 1.45, 1.5, 0.72 or 0.65 s for the listed abilities and 0.44 s
		// otherwise. It replaces the 2.4 s set by Spawn.
		float window = id == Ability.Nightbringer ? 1.45f : id == Ability.Snikrot ? 1.5f :
			(id == Ability.Ahriman || id == Ability.Slaanesh ? 0.72f :
				(id == Ability.DarkKing ? 0.65f : 0.44f));
		dieAt = Time.time + window;
	}

	[UnboundRPC]
	private static void Replicate(int point, int sourceId, int targetId, int ability,
			Vector2 from, Vector2 dir) {
		// Full missiles need a hero rule, so a non-hero ability is ignored.
		if (point != Plugin.Point || !Combat.Active || ability < 0 || ability >= (int)Ability.Count ||
			!(dir.sqrMagnitude > 0.98f) || !(dir.sqrMagnitude < 1.02f) || !HeroRules.TryGet((Ability)ability, out var rule)) return;
		var player = Combat.Find(sourceId);
		if (Combat.Alive(player) && !Combat.Owns(player))
			Spawn(player, targetId < 0 ? null : Combat.Find(targetId), (Ability)ability, rule, from, dir);
	}

	/// <summary>
	/// Every missile starts with a 2.4 s lifetime. It records the current point so it dies once the
	/// point changes. The ammo shape defaults to 2, and the visual scale is 0.58 for missiles and
	/// 0.25 for fragments.
	/// </summary>
	private static HeroMissile Spawn(Player source, Player target, Ability id, HeroRule rule,
			Vector2 from, Vector2 axis) {
		var owner = new GameObject("Grimdark psychic missile");
		owner.transform.position = from;
		var missile = owner.AddComponent<HeroMissile>();
		missile.source = source; missile.target = target; missile.id = id; missile.axis = axis;
		missile.sourceState = source.GetComponent<CombatState>(); missile.rule = rule;
		missile.dieAt = Time.time + 2.4f; missile.point = Plugin.Point;
		int shape = CharacterAmmo.TryGet(id, out AmmoSpec spec) ? spec.Shape : 2;
		if (Plugin.FxEnabled) RoundVisual.Create(owner.transform, id, shape, rule == null ? 0.25f : 0.58f, false);
		return missile;
	}

	private void FixedUpdate() {
		if (!Combat.Active || point != Plugin.Point || !Combat.Alive(source) || Time.time >= dieAt) {
			Destroy(gameObject);
			return;
		}
		var state = sourceState;
		// On the owner's client, removes the missile once the owner no longer holds the ability.
		// War-hero abilities are also removed when another one is selected.
		if (Combat.Owns(source) && (!state || !state.Has(id) ||
				(CombatState.WarHero(id) && state.Selected != id))) {
			Destroy(gameObject); return;
		}
		Vector2 from = transform.position;
		if (Combat.Alive(target)) {
			Vector2 direct = ((Vector2)target.transform.position - from).normalized;
			// Turns toward the target at a rate of 6 per second; with a 0.02 s step the blend
			// factor is 0.12.
			axis = Vector2.Lerp(axis, direct, Mathf.Clamp01(Time.fixedDeltaTime * 6f)).normalized;
		}
		// Fragments and Fan missiles travel at 17 units per second, Hive at 10, and the rest at
		// 14. Non-fragments read the rule here, which every spawn path supplies.
		float speed = fragment ? 17f : (rule.Power == Power.Fan ? 17f :
			(rule.Power == Power.Hive ? 10f : 14f));
		Vector2 end = from + axis * speed * Time.fixedDeltaTime;
		// The step is cut short at the first wall on the segment.
		var wall = Combat.FindWall(from, end);
		if (wall.collider) end = wall.point;
		float span = Vector2.Distance(from, end);
		Player hit = null; float bestDistance = float.PositiveInfinity;
		// Sweeps the step for the nearest valid hit. A candidate must be a living enemy, not
		// excluded, and closer than the current best. It must also project between -0.22 and span
		// + 0.28 along the axis, lie within 0.67 of it sideways (0.4489 squared), and be visible.
		if (PlayerManager.instance) foreach (var victim in PlayerManager.instance.players) {
			if (victim == excluded || !Combat.Alive(victim) || !Combat.Enemy(source, victim)) continue;
			Vector2 rel = (Vector2)victim.transform.position - from;
			float squared = rel.sqrMagnitude;
			if (squared >= bestDistance) continue;
			float along = Vector2.Dot(rel, axis);
			if (along < -0.22f || along > span + 0.28f) continue;
			if ((rel - axis * along).sqrMagnitude < 0.4489f &&
				Combat.Visible(from, victim)) { bestDistance = squared; hit = victim; }
		}
		transform.position = end;
		transform.rotation = Quaternion.Euler(0, 0, Mathf.Atan2(axis.y, axis.x) * Mathf.Rad2Deg);
		// Keeps flying while nothing is hit.
		if (!hit && !wall.collider) return;
		if (Combat.Owns(source) && state && state.Acting) {
			if (!fragment)
				state.MissileImpact(id, rule, wall.collider && !hit ? end - axis * 0.2f : end, hit);
			else if (hit) Combat.Bonus(source, hit, fragmentDamage *
				PowerProfiles.ProjectileDamage, id, 2f, false, true);
		}
		// Any contact removes the missile on every client, owner or not.
		Destroy(gameObject);
	}
}
}
