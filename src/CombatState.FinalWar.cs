/*
 * Resolves hero powers for one player's combat component. CastFinalWar picks a final power by hero
 * id and arranges moves, decoys, beams, zones and scheduled strikes from it. It returns null for
 * ids it does not list, so a caller can handle those elsewhere. FinalWarShot turns later shots
 * into follow-ups during a mode, reading the decoyOrigin and charges that the cast left behind.
 * The Tick methods advance timed state (a pending landing, the imperial channel, storm node
 * chains), each gated by its own timestamp against Now. CastSpecial gates secondary powers by a
 * non-empty SpecialName and a per-id cooldown.
 */
using HarmonyLib;
using Photon.Pun;
using System.Collections.Generic;
using System.Linq;
using UnboundLib;
using UnboundLib.GameModes;
using UnityEngine;

namespace CyroTix
{
    public sealed partial class CombatState : MonoBehaviour
    {
        /// <summary>
        /// Returns true when the power fired and false when a required move or blink failed, in
        /// which case nothing else of that power is cast. Returns null for ids with no case here.
        /// </summary>
        private bool? CastFinalWar(Ability id, HeroRule rule, Vector2 here, Vector2 aim, Vector2 ahead)
        {
            switch (id)
            {
                case Ability.Cain:
                    // Cain retreats backward along −aim by 12 plus Range, and only then leaves a
                    // decoy at the old spot. The strike scheduled at 0.45 s starts from that old
                    // spot. The one at 0.34 s reads transform.position after the move, so it
                    // starts from the new spot.
                    if (!Move(TravelPoint(here, -aim, 12 + rule.Range))) return false;
                    decoyOrigin = here;
                    Summon(id, ActorRole.Decoy, here, 0, rule.Duration + DevelopmentBonus(id));
                    Mode(id, rule, 0.25f, 0, 1.18f, 1);
                    Schedule(id, 0.45f, here, aim, 2.5f, 32);
                    Schedule(id, 0.34f, (Vector2)transform.position, aim, 10, 27, true);
                    return true;
                case Ability.Corax:
                    Mode(id, rule, 0, 0, 1, 1);
                    decoyOrigin = here;
                    Summon(id, ActorRole.Decoy, ahead, 0, rule.Duration);
                    return true;
                case Ability.Swarmlord:
                    Zone(id, rule, ahead, aim, 0.82f, 3);
                    return true;
                case Ability.Drazhar:
                    // The two beams start 1.7 units to either side of the caster and converge on a
                    // point 3.8 units ahead. Only the first player that Nearby returns within 1.15
                    // plus the bonus of that crossing is held in stasis.
                    Vector2 lateral = Vector2.Perpendicular(aim) * 1.7f;
                    Vector2 crossing = ForwardPoint(here, aim, 3.8f);
                    for (int side = -1; side <= 1; side += 2)
                    {
                        Vector2 beginning = here + lateral * side;
                        Vector2 through = crossing - beginning;
                        Beam(id, beginning, through.normalized, rule.Range, 0.65f, rule.Damage, 5);
                    }
                    Player trapped = Combat.Nearby(Player, crossing, 1.15f + DevelopmentBonus(id)).FirstOrDefault();
                    if (trapped) Combat.ApplyStasis(Player, trapped, id, 1.1f, 0.22f);
                    return true;
                case Ability.Yarrick:
                    Beam(id, here, aim, rule.Range, 0.66f, 16, 5, Affliction.Slow, 0.8f);
                    // Only living bodyguards summoned by this same id fire. Each fires its own
                    // delayed strike from its own position along the caster's aim.
                    foreach (BattleAlly bodyguard in BattleAlly.Inspect(Player))
                    {
                        if (bodyguard.Summoner != id || !Combat.Alive(bodyguard.NativePlayer)) continue;
                        Vector2 bodyPosition = bodyguard.NativePlayer.transform.position;
                        Schedule(id, 0.22f, bodyPosition, aim, 8, 14, true);
                        HeroVisuals.Emit(id, bodyPosition, ForwardPoint(bodyPosition, aim, 8), 18, 0.24f);
                    }
                    return true;
                case Ability.Trazyn:
                    HeroMissile.Launch(Player, id, rule, here, aim);
                    return true;
                case Ability.Abaddon:
                    // The rift after the beam uses a HeroRule built here, so its duration, range
                    // and damage ignore the incoming rule.
                    Beam(id, here, aim, rule.Range, 1.3f, rule.Damage, 11, Affliction.Warp, 1.6f);
                    Vector2 riftPosition = ForwardPoint(here, aim, 4.5f);
                    Zone(id,
                        new HeroRule { Power = Power.Rift, Duration = 1.9f, Range = 2.5f, Damage = 7 },
                        riftPosition,
                        aim, 0.55f, 3);
                    return true;
                case Ability.Ghazghkull:
                    Mode(id, rule, 0, 0, 1.1f, 1.24f);
                    // The strike count is 3 plus the truncated development bonus. Slot n lands
                    // 1.7n units ahead after 0.12 + 0.15n seconds, so slot 3 lands at 5.1 units
                    // after 0.57 s and the strikes ripple outward.
                    for (int donderSlot = 1; donderSlot <= 3 + (int)DevelopmentBonus(id); ++donderSlot)
                    {
                        Vector2 strikePoint = ForwardPoint(here, aim, donderSlot * 1.7f);
                        Schedule(id, 0.12f + donderSlot * 0.15f, strikePoint, aim, 1.85f, 15, false);
                        HeroVisuals.Emit(id, strikePoint, strikePoint + Vector2.right * 1.85f, 28, 0.5f);
                    }
                    return true;
                case Ability.Guilliman:
                    Mode(id, rule, 0.22f, 3 + (int)DevelopmentBonus(id), 1, 1);
                    Reload();
                    return true;
                case Ability.Lion:
                    // decoyOrigin keeps the spot held before the blink, and the Lion follow-up in
                    // FinalWarShot fires from there.
                    if (!BlinkToCursor(id, 18, out Vector2 swordPosition)) return false;
                    Mode(id, rule, 0, 0, 1.15f, 1);
                    decoyOrigin = here;
                    HeroVisuals.Emit(id, here, swordPosition, 17, 0.42f);
                    return true;
                case Ability.Angron:
                    Mode(id, rule, 0, 0, 1.32f, 1.31f);
                    Beam(id, here, aim, 5.2f, 0.9f, 26, 10, Affliction.Bleed, 1.6f, 5);
                    return true;
                case Ability.Cawl:
                    Mode(id, rule, 0.16f, 1, 1, 1);
                    Reload();
                    Field(id, Power.GodGravity, ahead, 2.4f, 3.2f, 14);
                    return true;
                case Ability.Vulkan:
                    Zone(id, rule, here, aim, 0.48f, 6);
                    return true;
                case Ability.Russ:
                    // After the forward dash, stasis falls on the nearest player within 2.8 units
                    // of the landing point, not of the starting point.
                    if (!Move(TravelPoint(here, aim, 12 + rule.Range))) return false;
                    Beam(id, here, aim, rule.Range, 1.25f, rule.Damage, 11, Affliction.Bleed, 1.5f, 4);
                    Player stormed = Nearest(transform.position, 2.8f);
                    if (stormed) Combat.ApplyStasis(Player, stormed, id, 0.85f + DevelopmentBonus(id), 0.28f);
                    return true;
                case Ability.Perturabo:
                    for (int bombard = 0; bombard < 3; ++bombard)
                    {
                        Vector2 marked = ForwardPoint(here, aim, 3 + bombard * 2.6f);
                        HeroVisuals.Emit(id, marked, marked + Vector2.right * rule.Range, 28, 0.4f + 0.3f * bombard);
                        // Marks fall 3, 5.6 and 8.2 units ahead and fire after 0.35, 0.67 and 0.99
                        // s. The development bonus shortens only the first delay.
                        Schedule(id, 0.35f + 0.32f * bombard - (bombard == 0 ? DevelopmentBonus(id) : 0),
                            marked, aim, rule.Range, rule.Damage);
                    }
                    return true;
                case Ability.Ahriman:
                    Player orbitalTarget = AimTarget(here, aim, 16, 2.45f + DevelopmentBonus(id));
                    // Three missiles fan out at −28, 0 and +28 degrees, and all share the one
                    // target found along the aim, which may be null.
                    for (int orbitalOutcome = -1; orbitalOutcome <= 1; ++orbitalOutcome)
                        HeroMissile.Launch(Player, id, rule, here,
                            Quaternion.Euler(0, 0, orbitalOutcome * 28) * aim, orbitalTarget);
                    return true;
                case Ability.Kharn:
                    // Kharn gets 2 plus the truncated bonus in charges, which the Kharn branch of
                    // FinalWarShot uses up one shot at a time.
                    Mode(id, rule, 0, 2 + (int)DevelopmentBonus(id), 1, 1);
                    Beam(id, here, aim, rule.Range, 1.3f, rule.Damage, 9, Affliction.Bleed, 0.9f, 6);
                    return true;
                case Ability.Typhus:
                    Player toxicTarget = AimTarget(here, aim, 15, 1.45f);
                    HeroMissile.Launch(Player, id, rule, here, aim, toxicTarget);
                    return true;
                case Ability.Mephiston:
                    Zone(id, rule, ahead, aim, 0.64f, 5);
                    return true;
                case Ability.Shadowsun:
                    Mode(id, rule, 0.15f, 0, 1, 1);
                    decoyOrigin = here;
                    Summon(id, ActorRole.Decoy, ahead, 0, rule.Duration);
                    HeroVisuals.Attach(id, Player, 14, rule.Duration);
                    return true;
                case Ability.SilentKing:
                    Mode(id, rule, 0.22f, 0, 1, 1);
                    Zone(id, rule, ahead, aim, 0.85f, 4);
                    return true;
                case Ability.Draigo:
                    Beam(id, here, aim, rule.Range, 1.75f, rule.Damage, 10, Affliction.Warp, 2);
                    Field(id, Power.GodPurge, here, rule.Duration, rule.Range, rule.Damage);
                    return true;
                default: return null;
            }
        }

        /// <summary>
        /// The chain is a segment across the aim, 4 units to each side of center. Each of up to 8
        /// nearby players is projected onto it and is hit only if the projection falls inside the
        /// segment and the squared distance from it is at most 1.15.
        /// </summary>
        private void DevilChains(Vector2 center, Vector2 aim)
        {
            Vector2 across = Vector2.Perpendicular(aim);
            Vector2 firstAnchor = ForwardPoint(center, -across, 4.0f);
            Vector2 secondAnchor = ForwardPoint(center, across, 4.0f);
            ArcanaVisuals.PlayDevilStrike(center);
            HeroVisuals.Emit(Ability.Abaddon, firstAnchor, secondAnchor, 35, 0.68f);
            Vector2 restraint = secondAnchor - firstAnchor;
            // Stops the projection below from dividing by a near-zero squared length.
            if (restraint.sqrMagnitude < 0.04f) return;
            foreach (Player caught in Combat.Nearby(Player, center, 4.4f).Take(8))
            {
                Vector2 relative = (Vector2)caught.transform.position - firstAnchor;
                // A player standing at center gives relative = 4·across while restraint is
                // 8·across, so along = 0.5 and the perpendicular remainder is zero, and that
                // player is caught.
                float along = Vector2.Dot(relative, restraint) / restraint.sqrMagnitude;
                if (along < 0 || along > 1 || (relative - along * restraint).sqrMagnitude > 1.15f) continue;
                Combat.Bonus(Player, caught, 22, Ability.Abaddon, 0, false, true);
                Combat.Pull(Player, caught, center, -13);
                BattleSystems.Inflict(Player, caught, Ability.Abaddon, Affliction.Decay, 2.1f, 4);
            }
        }
        internal void ReturnedBlade(Ability id)
        {
            // bladeHealAt limits this to once every 0.45 s. Nightbringer heals 2.7% of Max, so 2.7
            // at Max 100. Other ids heal 7, plus the development bonus only while that id is the
            // selected hero.
            if (!Acting || !Has(id) || Now < bladeHealAt) return;
            bladeHealAt = Now + 0.45f;
            RecordDevelopment(id, DevelopmentTrigger.Return);
            Heal(id == Ability.Nightbringer ? Max * 0.027f : 7 + (Selected == id ? DevelopmentBonus(id) : 0));
            HeroVisuals.Attach(id, Player, 6, 0.35f);
        }

        /// <summary>
        /// Each hero branch returns once handled. Only Kharn reaches the end of the method, after
        /// using up one charge.
        /// </summary>
        private void FinalWarShot(Ability id, HeroRule rule)
        {
            Vector2 origin = transform.position;
            if (id == Ability.Curze)
            {
                // Curze looks for the nearest player within 4 units of a point 4 units along the
                // aim. It tries to land 1.25 units to one side of that player, then the other. The
                // damage and EndMode happen only if one of those moves succeeds.
                Player trapped = Nearest(origin + Aim * 4, 4);
                if (trapped && Combat.Visible(origin, trapped))
                {
                    Vector2 targetPosition = trapped.transform.position;
                    Vector2 across = Vector2.Perpendicular((targetPosition - origin).normalized);
                    if (Move(targetPosition + across * 1.25f) || Move(targetPosition - across * 1.25f))
                    {
                        BattleSystems.Inflict(Player, trapped, id, Affliction.Bleed, 1.6f, 7);
                        Combat.Bonus(Player, trapped, 25, id, 5);
                        if (Developed(id)) BattleSystems.Inflict(Player, trapped, id, Affliction.Warp, DevelopmentBonus(id));
                        HeroVisuals.Emit(id, origin, transform.position, 16, 0.45f);
                        EndMode(false);
                    }
                }
                return;
            }
            if (id == Ability.Snikrot)
            {
                Vector2 lashPoint = ForwardPoint(origin, Aim, 5);
                // The beam length is the distance to the forward point returned by ForwardPoint,
                // and the caster then steps back 2.1 units plus the bonus, leaving a short decoy
                // behind.
                Beam(id, origin, Aim, Vector2.Distance(origin, lashPoint), 0.65f, 22, 6, Affliction.Slow, 1.45f);
                Summon(id, ActorRole.Decoy, origin, 0, 1.2f);
                Move(ForwardPoint(origin, -Aim, 2.1f + DevelopmentBonus(id)));
                EndMode(false);
                return;
            }
            if (id == Ability.Corax)
            {
                // The beam runs from the decoy back to the caster, but only when they are more
                // than about 0.77 units apart (squared 0.6) and no wall lies between them.
                if ((origin - decoyOrigin).sqrMagnitude > 0.6f && !Combat.FindWall(decoyOrigin, origin).collider)
                    Beam(id, decoyOrigin, (origin - decoyOrigin).normalized, Vector2.Distance(origin, decoyOrigin), 0.9f + DevelopmentBonus(id), rule.Damage, 5, Affliction.Warp, 1.5f);
                return;
            }
            if (id == Ability.Fulgrim && charges > 0)
            {
                // With 2 charges the strike is offset to the −0.82 side and otherwise to +0.82.
                // This branch does not decrement charges.
                Vector2 across = Vector2.Perpendicular(Aim) * (charges == 2 ? -0.82f : 0.82f);
                Schedule(id, 0.16f, origin + across, Aim, 5.2f, 19, true);
                return;
            }
            if (id == Ability.Lion)
            {
                Schedule(id, 0.22f, decoyOrigin, Aim, 8 + DevelopmentBonus(id), 19, true);
                return;
            }
            if (id == Ability.Shadowsun)
            {
                // The development bonus shortens the delay before the strike leaves from the
                // remembered decoyOrigin.
                Schedule(id, 0.34f - DevelopmentBonus(id), decoyOrigin, Aim, 9, 18, true);
                EndMode(false);
                return;
            }
            if (id == Ability.Guilliman && charges > 0)
            {
                Schedule(id, 0.13f, origin, Aim, 9.5f, 12, true);
                return;
            }
            if (id == Ability.Kharn && charges > 0)
            {
                Vector2 across = Vector2.Perpendicular(Aim) * 0.8f;
                // Charges of 3, 2 and 1 start the shot at the center, +0.8 to the side and −0.8 to
                // the side. Any value other than 3 or 2 takes the −0.8 side. The decrement comes
                // after scheduling.
                Vector2 start = charges == 3 ? Vector2.zero : charges == 2 ? across : -across;
                Schedule(id, 0.15f, origin + start, Aim, rule.Range, rule.Damage, true);
                charges--;
            }
        }

        internal void ReleaseFeathers(Vector2 where, Vector2 axis)
        {
            // Fans are limited to one every 0.34 s, and a near-zero axis is ignored. Each fan
            // sends three fragments at −21, 0 and +21 degrees.
            if (Now < nextFeatherFan || axis.sqrMagnitude < 0.01f) return;
            nextFeatherFan = Now + 0.34f;
            for (int feather = -1; feather <= 1; ++feather)
                HeroMissile.LaunchFragment(
                    Player, Ability.Sanguinius, where,
                    Quaternion.Euler(0, 0, feather * 21) * axis);
        }
        private void TickAngelLanding()
        {
            // A value of zero means no landing is pending. The timer is cleared before the hero
            // and move checks, so a landing that fails is dropped rather than retried.
            if (angelLandingAt <= 0 || Now < angelLandingAt)
                return;
            angelLandingAt = 0;
            if (Selected != Ability.Sanguinius || !Move(angelLanding)) return;
            Burst(Ability.Sanguinius, angelLanding, 4.3f, 35, 13);
            HeroVisuals.Emit(Ability.Sanguinius, angelLanding,
                angelLanding + Vector2.right * 4.3f, 5, 0.48f);
        }

        private void TickImperialChannel()
        {
            if (imperialChannelUntil <= 0) return;
            // Losing the action, the selection or the ability cancels the channel without the
            // final blast.
            if (!Acting || Selected != Ability.Imperator || !Has(Ability.Imperator))
            {
                imperialChannelUntil = 0;
                return;
            }

            Vector2 muzzle = transform.position;
            // The channel ends in one large beam plus a burst 12 units ahead, once its time runs
            // out or divCharge is spent.
            if (Now >= imperialChannelUntil || divCharge <= 0.001f)
            {
                imperialChannelUntil = 0; divCharge = 0;
                Vector2 finalImpact = ForwardPoint(muzzle, Aim, 12);
                Beam(Ability.Imperator, muzzle, Aim, 20, 2.1f, 48, 12);
                Burst(Ability.Imperator, finalImpact, 3.8f, 34, 10, false);
                HeroVisuals.Emit(Ability.Imperator, muzzle, ForwardPoint(muzzle, Aim, 19.9f), 15, 0.46f);
                HeroVisuals.Emit(Ability.Imperator, finalImpact, finalImpact + Vector2.right * 3.8f, 2, 0.58f);
                return;
            }

            // The charge drains at 1/2.6 per second, so a charge of 1 lasts 2.6 s. Between the
            // drain and the end, smaller beams pulse every 0.27 s.
            divCharge = Mathf.Max(0, divCharge - Time.deltaTime / 2.6f);
            if (Now < imperialPulse) return;
            imperialPulse = Now + 0.27f;
            Vector2 end = ForwardPoint(muzzle, Aim, 17);
            Beam(Ability.Imperator, muzzle, Aim, 17, 1.45f, 16, 6);
            HeroVisuals.Emit(Ability.Imperator, muzzle, end, 15, 0.28f);
        }

        private bool ImperialSlash(Vector2 origin)
        {
            // A new window opens only after the last one has expired and the secondary is off
            // cooldown. It grants 3 slashes within 3.5 s, and the 12-second cooldown starts as the
            // window opens.
            if (imperialSlashUntil <= Now)
            {
                if (Now < secondaryReady[(int)Ability.Imperator]) return false;
                imperialSlashes = 3;
                imperialSlashUntil = Now + 3.5f;
                secondaryReady[(int)Ability.Imperator] = Now + PowerProfiles.Cooldown(12);
            }
            if (imperialSlashes <= 0) return false;
            --imperialSlashes;
            Beam(Ability.Imperator, origin, Aim, 8.5f, 1.35f, 25, 10);
            // Three echoes follow each slash, at 2.2, 4.4 and 6.6 units ahead after 0.18, 0.36 and
            // 0.54 s.
            for (int echo = 1; echo <= 3; ++echo)
                Schedule(Ability.Imperator, echo * 0.18f,
                    ForwardPoint(origin, Aim, 2.2f * echo), Aim, 1.22f, 7);
            HeroVisuals.Emit(Ability.Imperator, origin, ForwardPoint(origin, Aim, 8), 1, 0.35f);
            return true;
        }
        /// <summary>
        /// An empty name marks an id as having no special. CastSpecial relies on that as its first
        /// gate.
        /// </summary>
        private static string SpecialName(Ability id) => id switch
        {
            Ability.Yarrick => "Силовая клешня",
            Ability.Trazyn => "Пространственный обмен",
            Ability.Imperator => "Воля человечества",
            Ability.Nurgle => "Бессмертная плоть",
            Ability.Khorne => "Кровавая жатва",
            Ability.Tzeentch => "Девять путей",
            Ability.Slaanesh => "Зеркальное совершенство",
            Ability.VoidDragon => "Разрушение материи",
            Ability.Nightbringer => "Пожиратель жизни",
            Ability.Deceiver => "Ложная атака",
            Ability.Khaine => "Кузница войны",
            Ability.Ynnead => "Путь мёртвых",
            _ => ""
        };
        private void CastSpecial(Ability id)
        {
            // The cooldown at the end is set only when a branch reaches it. A failed move, a
            // missing clone, an active mode or a false result from CastDivineSpecial returns early
            // and costs no cooldown.
            if (SpecialName(id).Length == 0 || Now < specialReady[(int)id]) return;
            Vector2 origin = transform.position;
            if (id == Ability.Yarrick)
            {
                Vector2 destination = ForwardPoint(origin, Aim, 3.8f);
                if (!Move(destination)) return;
                Beam(id, origin, Aim, Vector2.Distance(origin, destination) + 1.1f, 1.2f, 24, 13);
                HeroVisuals.Emit(id, origin, destination, 1, 0.32f);
            }
            else if (id == Ability.Trazyn)
            {
                // The nearest clone summoned by Trazyn is chosen by squared distance. The caster
                // moves onto the clone and the clone takes the caster's old origin.
                BattleAlly clone = BattleAlly.Inspect(Player)
                    .Where(unit => unit.Summoner == id)
                    .OrderBy(unit => ((Vector2)unit.transform.position - origin).sqrMagnitude)
                    .FirstOrDefault();
                if (!clone || !Move(clone.transform.position)) return;
                // The clone's position is captured before the exchange so the visual can link both
                // ends of the swap.
                Vector2 old = clone.transform.position;
                clone.ExchangePosition(origin);
                HeroVisuals.Emit(id, origin, old, 1, 0.38f);
            }
            else if (id == Ability.Nurgle)
            {
                // Nurgle refuses while a mode is active. It heals 55% of Max inside a spore field
                // and 35% outside, and the field also sets the mode's stronger value.
                if (Active(out _)) return;
                bool field = InSporeField(origin);
                Heal(Max * (field ? 0.55f : 0.35f));
                Mode(id, new HeroRule { Power = Power.GodGarden, Duration = 3.2f }, field ? 0.35f : 0.22f, 0, 1, 1);
                HeroVisuals.Emit(id, origin, origin + Vector2.right * 3, 5, 3.2f);
            }
            else if (id == Ability.Imperator)
            {
                if (Active(out _)) return;
                Mode(id, new HeroRule { Power = Power.Dome, Duration = 2.8f }, 0.32f, 0, 1, 1);
                imperialWard = true;
                HeroVisuals.Emit(id, origin, origin + Vector2.right * 2.1f, 6, 2.8f);
            }
            else if (!CastDivineSpecial(id, origin)) return;
            specialReady[(int)id] = Now + PowerProfiles.Cooldown(10);
        }

        internal void PlantNode(Vector2 position)
        {
            // Only 4 nodes are kept, and planting a fifth drops the oldest. Each node expires 4 s
            // after planting.
            if (stormNodes.Count >= 4) stormNodes.RemoveAt(0);
            stormNodes.Add((position, Now + 4));
            HeroVisuals.Emit(Ability.Imotekh, position, position + Vector2.up * 0.45f, 6, 4);
        }
        internal void StasisCrystal(Vector2 position, Vector2 direction)
        {
            // The visual lasts as long as the delay, so the marker ends just as the strike lands.
            float delay = 0.52f - DevelopmentBonus(Ability.Trazyn);
            HeroVisuals.Emit(Ability.Trazyn, position, position + direction * 0.65f, 6, delay);
            Schedule(Ability.Trazyn, delay, position, direction, 5, 12, true);
        }
        private void TickStormNodes()
        {
            if (stormNodes.Count == 0) return;
            if (!Has(Ability.Imotekh)) { stormNodes.Clear(); return; }
            // Consecutive nodes form the chain's edges, so the planting order decides which nodes
            // link.
            stormNodes.RemoveAll(node => node.Item2 <= Now);
            if (Now < stormPulse || stormNodes.Count < 2) return;
            stormPulse = Now + 0.45f;
            HashSet<Player> charged = new HashSet<Player>();
            for (int edge = 1; edge < stormNodes.Count; ++edge)
            {
                Vector2 start = stormNodes[edge - 1].Item1;
                Vector2 end = stormNodes[edge].Item1;
                Vector2 direction = end - start;
                // An edge is skipped when it is shorter than about 0.45 units, longer than 6 plus
                // the bonus, or blocked by a wall.
                if (direction.sqrMagnitude < 0.2f || direction.sqrMagnitude > Mathf.Pow(6 + DevelopmentBonus(Ability.Imotekh), 2) ||
                    Combat.FindWall(start, end).collider) continue;
                HeroVisuals.Emit(Ability.Imotekh, start, end, 33, 0.27f);
                foreach (Player caught in Combat.Nearby(Player, (start + end) * 0.5f, 3.5f))
                {
                    Vector2 relative = (Vector2)caught.transform.position - start;
                    float along = Vector2.Dot(relative, direction) / direction.sqrMagnitude;
                    // The HashSet makes sure a player standing on several edges is hit only once
                    // per 0.45 s pulse.
                    if (along < 0 || along > 1 || (relative - direction * along).sqrMagnitude > 0.45f || !charged.Add(caught)) continue;
                    Combat.Bonus(Player, caught, 7, Ability.Imotekh, 2);
                }
            }
        }
        private void RallyGuilliman()
        {
            IGameModeHandler handler = GameModeManager.CurrentHandler;
            // This works only in Arms Race. Storing Plugin.Point in guillimanRallyPoint allows one
            // rally per point value.
            if (handler is not ArmsRaceHandler || guillimanRallyPoint == Plugin.Point ||
                !PlayerManager.instance) return;
            int own = handler.GetTeamScore(Player.teamID).rounds;
            bool armsRaceHasLeader = false;
            // A rally needs at least one enemy, not a native companion, whose team has more rounds
            // than the caster's team.
            foreach (Player rival in PlayerManager.instance.players)
                if (rival && Combat.Enemy(Player, rival) && !BattleAlly.IsNativeCompanion(rival) &&
                    handler.GetTeamScore(rival.teamID).rounds > own)
                {
                    armsRaceHasLeader = true;
                    break;
                }
            if (!armsRaceHasLeader) return;
            guillimanRallyPoint = Plugin.Point;
            // The ward is 15% of Max capped at 60 and lasts 4, so Max 500 gives 75, which is
            // capped to 60.
            CrusadeWard(Mathf.Min(60, Max * 0.15f), 4, Ability.Guilliman);
            HeroVisuals.Attach(Ability.Guilliman, Player, 44, 4);
        }
    }
}
