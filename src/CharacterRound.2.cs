/*
 * Applies extra on-hit effects for a fired round, chosen by its ammo's impact kind and varied by a
 * paired hybrid ability. Bind must run first: it caches the owner, the projectile's hit component
 * and the current Plugin.Point, and takes snapshots of owner state (flying, scrap shot, rush rule)
 * at fire time. Impact then runs its effects at most once per round, and only while that cached
 * context still matches. Fragments fans out three follow-up missiles for the impact kinds that
 * split.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace CyroTix
{
    public sealed class CharacterRound : MonoBehaviour
    {
        /// <summary>
        /// id is the ability credited with every effect below; hybrid only selects stronger or
        /// extra variants in some impact cases.
        /// </summary>
        Ability id, hybrid;
        AmmoSpec ammo;
        CombatState source;
        ProjectileHit hit;
        /// <summary>
        /// Snapshot of Plugin.Point taken at Bind; Impact ignores any hit arriving after
        /// Plugin.Point has changed.
        /// </summary>
        int point;
        /// <summary>
        /// used makes Impact fire once; airborne, explosive and rushing are fixed at Bind, so later
        /// owner state changes do not affect this round.
        /// </summary>
        bool used, airborne, explosive, rushing;

        /// <summary>
        /// Until this runs, source is null and Impact returns at its first check.
        /// </summary>
        internal void Bind(Ability ability, AmmoSpec spec, CombatState owner, Ability combination)
        {
            id = ability;
            hybrid = combination;
            ammo = spec;
            source = owner;
            hit = GetComponent<ProjectileHit>();
            point = Plugin.Point;

            airborne = owner.Flying;
            // Short-circuiting means CountScrapShot is called only for scrap ammo whose owner
            // passes Combat.Owns.
            explosive = spec.Impact == AmmoImpact.Scrap && Combat.Owns(owner.Player) && owner.CountScrapShot();
            HeroRule rule;
            // rule is read only when Active returns true, so an unset rule is never inspected.
            rushing = owner.Active(out rule) && rule.Power == Power.Rush;
        }

        internal void Impact(Vector2 where, Vector2 velocity, Player direct)
        {
            // These checks come before used is set, so a rejected call does not use up the round's
            // single trigger.
            if (used || !source || !source.Acting || point != Plugin.Point || !hit || hit.ownPlayer != source.Player) return;
            used = true;
            // A direct hit on a non-enemy still consumes the round; a null direct (no player
            // struck) passes through to the splash effects.
            if (direct && !Combat.Enemy(source.Player, direct)) return;

            Player owner = source.Player;
            // Splash targets exclude the direct victim so it is not hit twice by the area cases.
            Player[] nearby = Combat.Nearby(owner, where, 3.3f).Where(p => p != direct).ToArray();
            // Bonus damage is 23% of the projectile's damage bounded to 5..12: 40 gives 9.2, 10
            // gives 5, 80 gives 12.
            float damage = Mathf.Clamp(hit.damage * 0.23f, 5, 12);
            HeroVisuals.Emit(id, where, where + Vector2.right * 0.85f, 2, 0.23f);
            if (hybrid == Ability.Imotekh && direct) BattleSystems.Inflict(owner, direct, id, Affliction.Shock, 1.25f, 0);

            switch (ammo.Impact)
            {
                case AmmoImpact.Warp:
                    if (hybrid == Ability.Ahriman) Fragments(where, velocity, direct, damage * 0.8f, true);
                    foreach (Player p in nearby.Take(3)) Combat.Bonus(owner, p, damage, id, 6, false, true);
                    break;
                case AmmoImpact.Gauss:
                case AmmoImpact.Rail:
                    // Requires a direct hit and a speed above 0.1, so normalizing the velocity
                    // below is meaningful.
                    if (direct && velocity.sqrMagnitude >= 0.01f)
                    {
                        Vector2 axis = velocity.normalized;
                        // Keeps players ahead of the impact (along-axis offset above 0.15) and
                        // within 0.83 sideways, nearest first; with axis (1,0) a player at offset
                        // (2,0.5) qualifies. Gauss takes one such target, Rail two.
                        foreach (var item in Combat.Nearby(owner, where, 7f).Where(p => p != direct).Select(p => new { Player = p, Delta = (Vector2)p.transform.position - where })
                            .Where(p => Vector2.Dot(p.Delta, axis) > 0.15f && Mathf.Abs(Vector2.Dot(p.Delta, Vector2.Perpendicular(axis))) < 0.83f)
                            .OrderBy(p => p.Delta.sqrMagnitude).Take(ammo.Impact == AmmoImpact.Gauss ? 1 : 2))
                        {
                            Combat.Bonus(owner, item.Player, damage * 1.3f, id, 3, false, true);
                            HeroVisuals.Emit(id, where, item.Player.transform.position, 1, 0.16f);
                            if (hybrid == Ability.Imotekh)
                            {
                                BattleSystems.Inflict(owner, item.Player, id, Affliction.Shock, 1.25f, 0);
                                Visuals.Lightning(id, where, item.Player.transform.position);
                            }
                        }
                    }
                    break;
                case AmmoImpact.Plague:
                    // The Typhus hybrid raises the last two arguments from 2.6 and 2.1 to 3.2 and
                    // 2.8.
                    source.PoisonZone(id, where, 5, hybrid == Ability.Typhus ? 3.2f : 2.6f, hybrid == Ability.Typhus ? 2.8f : 2.1f);
                    break;
                case AmmoImpact.Delight:
                    if (hybrid == Ability.Fulgrim && direct) Combat.Bonus(owner, direct, damage * 0.63f, id, 4, false, true);
                    break;
                case AmmoImpact.Shrieker:
                    // Fragment damage is 113% of the bonus with the Solitaire hybrid, otherwise
                    // 87%.
                    Fragments(where, velocity, direct, damage * (hybrid == Ability.Solitaire ? 1.13f : 0.87f), false);
                    break;
                case AmmoImpact.Cross:
                    foreach (Player p in nearby.Take(2)) Combat.Bonus(owner, p, damage * .75f, id, 0, false, true);
                    break;
                case AmmoImpact.Scrap:
                    if (explosive) foreach (Player p in nearby.Take(3)) Combat.Bonus(owner, p, damage, id, 13, false, true);
                    break;
                case AmmoImpact.Rupture:
                    foreach (Player p in nearby.Take(3)) Combat.Bonus(owner, p, damage * .9f, id, 11, false, true);
                    if (direct) Combat.Pull(owner, direct, owner.transform.position, -9);
                    break;
                case AmmoImpact.Angel:
                    if (airborne && direct) Combat.Bonus(owner, direct, damage, id, 0, false, true);
                    break;
                case AmmoImpact.Acid:
                    source.PoisonZone(id, where, 4, 2.1f, 1.6f);
                    break;
                case AmmoImpact.Chain:
                    // struck holds every victim so far, seeded with the direct target, so the
                    // chain never returns to a player already hit.
                    HashSet<Player> struck = new HashSet<Player>();
                    if (direct) struck.Add(direct);
                    Vector2 last = where;
                    for (int i = 0; i < 2; i++)
                    {
                        // Each jump searches 3.7 units around the previous victim, not the impact
                        // point, and takes the nearest unstruck player.
                        Player next = Combat.Nearby(owner, last, 3.7f).Where(p => !struck.Contains(p)).OrderBy(p => ((Vector2)p.transform.position - last).sqrMagnitude).FirstOrDefault();
                        // The chain stops early when no player is in range.
                        if (!next) break;
                        struck.Add(next);
                        // With a bonus of 10 the first jump deals 10 and the second 5.8.
                        Combat.Bonus(owner, next, damage * (i == 0 ? 1 : 0.58f), id, 0, false, true);
                        Visuals.Lightning(id, last, next.transform.position);
                        last = next.transform.position;
                    }
                    break;
                case AmmoImpact.Rune:
                    if (direct) BattleSystems.Inflict(owner, direct, id, Affliction.Slow, 1.3f, 0);
                    break;
                case AmmoImpact.Lunge:
                    if (rushing && direct) source.FollowUp(id, direct, damage * .42f, 2);
                    break;
                case AmmoImpact.Flame:
                    // Burn amount scales with the bonus and the owner's SpecialPower for this
                    // ability.
                    if (direct) BattleSystems.Inflict(owner, direct, id, Affliction.Burn, 1.05f, damage * .45f * source.SpecialPower(id));
                    break;
                case AmmoImpact.Crystal:
                    // Picks the two splash targets closest to the impact point, within 3.3 units
                    // and excluding the direct victim.
                    foreach (Player p in nearby.OrderBy(p => (p.transform.position - (Vector3)where).sqrMagnitude).Take(2))
                    {
                        Combat.Bonus(owner, p, damage, id, 0, false, true);
                        HeroVisuals.Emit(id, where, p.transform.position, 1, 0.18f);
                    }
                    break;
            }
        }

        void Fragments(Vector2 where, Vector2 velocity, Player direct, float damage, bool guide)
        {
            // A nearly stopped projectile (speed under 0.2) falls back to the owner's aim, so the
            // fan still has a direction.
            if (velocity.sqrMagnitude < 0.04f) velocity = source.Aim;
            // Launches three fragments, rotated -34°, 0° and +34° about the z axis from the
            // incoming velocity.
            for (int i = -1; i <= 1; i++) HeroMissile.LaunchFragment(source.Player, id, where, Quaternion.Euler(0, 0, i * 34) * velocity, direct, damage, guide);
        }
    }
}
