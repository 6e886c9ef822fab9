using UnityEngine;

namespace CyroTix
{
	/// <summary>
	/// Physical, visible spread instead of hidden timed damage. The spore flies
	/// towards the victim, bursts on walls, and applies bonus damage on arrival
	/// while the attacker still holds the source ability.
	/// </summary>
	public sealed class SporeFlight : MonoBehaviour
	{
		private Player source, target;
		private bool authoritative;
		private int point;
		private Ability ability;
		private float expires;

		internal void Initialize(Player attacker, Player victim, bool applyDamage, Ability sourceAbility)
		{
			source = attacker;
			ability = sourceAbility;
			target = victim;
			authoritative = applyDamage;
			// Snapshot of the point. The spore is removed as soon as Plugin.Point moves on.
			point = Plugin.Point;
			// At 27 units per second, a 0.75 s lifetime limits travel to about 20 units.
			expires = Time.time + 0.75f;
		}

		private void Update()
		{
			CombatState state;
			if (!Combat.Active || point != Plugin.Point || !Combat.Alive(source) ||
				!Combat.Alive(target) || Time.time >= expires ||
				(state = source.GetComponent<CombatState>()) == null || !state.Has(ability))
			{
				Destroy(gameObject);
				return;
			}
			Vector2 from = transform.position, to = target.transform.position;
			Vector2 next = Vector2.MoveTowards(from, to, 27f * Time.deltaTime);
			RaycastHit2D wall = Combat.FindWall(from, next);
			if (wall.collider)
			{
				Visuals.Pulse(Ability.Swarm, wall.point, 0.4f);
				Destroy(gameObject);
				return;
			}
			transform.position = next;
			if (next != to) return;
			// Damage applies only for the copy created with applyDamage, and only on the client
			// owning the attacker.
			if (authoritative && Combat.Owns(source))
				Combat.Bonus(source, target, 9f, ability, 0f, false, true);
			Destroy(gameObject);
		}
	}
}
