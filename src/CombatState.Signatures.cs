/*
 * Runs a hero's signature cast, the on-hit effects of its signature rounds, the primarch combos,
 * hero switching and the energy and cooldowns of the war heroes, for one player. Cooldowns are
 * stored as absolute ready times in arrays indexed by (int)Ability and compared against Now, so a
 * cast succeeds only once Now reaches the stored time. Casting arms a short combo window that
 * later block, hit or incoming-damage hooks consume. SelectHero clears the outgoing hero's state
 * and then sends ApplyChoice to other clients, which record sharedChoice; ActiveHero prefers that
 * value for players this client does not own.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnboundLib;
using UnboundLib.Networking;
using UnityEngine;

namespace CyroTix
{
    public sealed partial class CombatState : MonoBehaviour
    {
        /// <summary>
        /// Damages up to eight enemies returned by Combat.Nearby within radius, then emits one
        /// visual whose count and duration arguments are 5 and 0.55 for periodic bursts and 2 and
        /// 0.4 otherwise.
        /// </summary>
        private void Burst(Ability id, Vector2 center, float radius, float damage, float push = 0f, bool periodic = false)
        {
            // A zero or negative radius skips both the damage and the visual.
            if (radius <= 0f) return;
            foreach (Player foe in Combat.Nearby(Player, center, radius).Take(8))
            {
                Combat.Bonus(Player, foe, damage, id, push, periodic);
            }
            HeroVisuals.Emit(id, center, center + Vector2.right * radius, periodic ? 5 : 2,
                periodic ? 0.55f : 0.4f);
        }

        /// <summary>
        /// Returns the seconds left, clamped at zero so a ready signature never reports a negative
        /// value; for example, a ready time of 12.0 with Now at 10.5 gives 1.5.
        /// </summary>
        internal float SignatureCooldown(Ability id)
        {
            return Mathf.Max(0f, signatureReady[(int)id] - Now);
        }

        internal float SignatureRoundCooldown(Ability id)
        {
            return Mathf.Max(0f, signatureRoundReady[(int)id] - Now);
        }

        /// <summary>
        /// Returns false without starting the cooldown when the hero has no signature profile, the
        /// cooldown is still running, or a cast branch fails (Dash cannot move, Blink cannot land,
        /// or the default branch finds no visible target).
        /// </summary>
        private bool CastSignature(Ability id)
        {
            HeroSignature profile;
            if (!HeroRework.TryGet(id, out profile) || Now < signatureReady[(int)id]) return false;
            Vector2 origin = transform.position, aim = Aim;
            // Area casts below use this point 11 units along the aim as their target.
            Vector2 target = AimPoint(origin, 11f);
            // Abaddon ignores its profile's cast type and returns early, so it skips the per-hero
            // extras and the final cast visual, though it sets the same cooldown.
            if (id == Ability.Abaddon)
            {
                DevilChains(target, aim);
                signatureReady[(int)id] = Now + PowerProfiles.Cooldown(9f);
                return true;
            }
            switch (profile.Cast)
            {
                // The 16-point shield lasts 2.5 s and is drained by SignatureAbsorb; the hero is
                // stored so the shield stops working if that hero is no longer held.
                case SignatureCast.Guard:
                    signatureShield = 16f;
                    signatureShieldHero = id;
                    signatureShieldUntil = Now + 2.5f;
                    HeroVisuals.Attach(id, Player, 6, 2.5f);
                    break;
                case SignatureCast.Snare:
                    Zone(id, new HeroRule { Power = Power.Trap, Duration = 2.6f, Range = 1.85f,
                        Damage = 7f }, target, aim, 0.13f, 20);
                    break;
                case SignatureCast.Dash:
                    // If the move fails, the method returns false before the cooldown is set, so
                    // the player can try again at once; the beam covers the distance travelled
                    // plus 0.55.
                    if (!Move(target)) return false;
                    Beam(id, origin, aim, Vector2.Distance(origin, target) + 0.55f, 0.82f, 17f, 8f, null, 0f, 0f, 0);
                    break;
                case SignatureCast.Volley:
                    // Three delayed strikes land at 0.12, 0.31 and 0.50 s, all from the cast
                    // origin along the original aim.
                    for (int i = 0; i < 3; i++) Schedule(id, 0.12f + i * 0.19f, origin, aim, 8.5f, 9f, true);
                    break;
                case SignatureCast.Blink:
                    if (!BlinkToCursor(id, 14f, out _)) return false;
                    Schedule(id, 0.24f, origin, aim, 1.75f, 14f);
                    break;
                case SignatureCast.Rift:
                    Zone(id, new HeroRule { Power = Power.Rift, Duration = 2.7f, Range = 2.8f,
                        Damage = 6f }, target, aim, 0.65f, 4);
                    break;
                case SignatureCast.Cloud:
                    PoisonZone(id, target, 5f, 2.75f, 3f);
                    break;
                case SignatureCast.Brand:
                    Schedule(id, 0.46f, target, aim, 2.2f, 20f);
                    Zone(id, new HeroRule { Power = Power.Flame, Duration = 2.1f, Range = 2.2f,
                        Damage = 4f }, target, aim, 0.65f, 3);
                    break;
                // Every other cast type shares this path: it hits one enemy near the aim line
                // within 11 units, but only with line of sight from the origin, and Hook, Leech
                // and Arc then add their own extras.
                default:
                    Player foe = AimTarget(origin, aim, 11f, 1.18f);
                    if (!foe || !Combat.Visible(origin, foe)) return false;
                    Combat.Bonus(Player, foe, 14f, id, 3f);
                    HeroVisuals.Emit(id, origin, foe.transform.position, 1, 0.34f);
                    if (profile.Cast == SignatureCast.Hook) Combat.Pull(Player, foe, origin, 11f);
                    if (profile.Cast == SignatureCast.Leech) Heal(8f);
                    if (profile.Cast == SignatureCast.Arc)
                    {
                        // The chain jumps to the first other enemy within 4 units of the struck
                        // foe and deals 9, which is less than the 14 of the first hit.
                        Player chained = Combat.Nearby(Player, foe.transform.position, 4f)
                            .FirstOrDefault(foe2 => foe2 != foe);
                        if (chained)
                        {
                            Combat.Bonus(Player, chained, 9f, id);
                            HeroVisuals.Emit(id, foe.transform.position, chained.transform.position,
                                1, 0.31f);
                        }
                    }
                    break;
            }
            // Per-hero extras stack on top of the generic cast and run only when the cast above
            // did not return false.
            switch (id)
            {
                case Ability.Cain:
                case Ability.Snikrot: ArmFollow(id, origin, 1); break;
                case Ability.Shadowseer: ArmFollow(id, target, 1); break;
                case Ability.Ahriman: ArmFollow(id, target, 2); break;
                case Ability.Lelith: ArmFollow(id, origin, 3); break;
                case Ability.Imperator: Schedule(id, 0.65f, target, aim, 3.15f, 13f); break;
                case Ability.Khorne: Burst(id, transform.position, 2.45f, 10f, 7f); break;
                case Ability.VoidDragon:
                    // Pulls at most three enemies near the target point toward it.
                    foreach (var foe in Combat.Nearby(Player, target, 2.8f).Take(3))
                    Combat.Pull(Player, foe, target, 11f);
                    break;
            }
            // The cooldown starts only here, after every branch has succeeded.
            signatureReady[(int)id] = Now + PowerProfiles.Cooldown(9f);
            HeroVisuals.Emit(id, origin, target, 1, 0.38f);
            return true;
        }

        /// <summary>
        /// Shrinks the incoming hit vector by the remaining Guard shield without changing its
        /// direction. For example, with a shield of 16, a hit of length 10 is fully absorbed and
        /// the shield drops to 6; a second hit of 10 absorbs 6 and passes on a length of 4.
        /// </summary>
        private Vector2 SignatureAbsorb(Vector2 hit)
        {
            // The hit passes through unchanged once the shield has expired, is empty, or belongs
            // to a hero the player no longer holds.
            if (Now >= signatureShieldUntil || signatureShield <= 0f || !Has(signatureShieldHero)) return hit;
            float absorbed = Mathf.Min(signatureShield, hit.magnitude);
            signatureShield -= absorbed;
            // The 0.001 tolerance treats float leftovers as empty; the burst fires only when the
            // shield is used up, not when its time runs out.
            if (signatureShield <= 0.001f)
                Burst(signatureShieldHero, transform.position, 2.25f, 3f, 11f);
            return hit.normalized * (hit.magnitude - absorbed);
        }

        /// <summary>
        /// Applies a hero's signature round effect at an impact point, limited to one trigger per
        /// ability every 0.3 s.
        /// </summary>
        internal void SignatureRound(Ability id, Vector2 where, Vector2 axis, Player direct,
            float damage)
        {
            HeroSignature profile;
            if (!HeroRework.TryGet(id, out profile) || Now < signatureRoundReady[(int)id]) return;
            // The `&& !direct` applies to the whole `is` pattern, so these single-target impacts
            // do nothing without a direct target, and they return before the throttle below is
            // used.
            if (profile.Impact is SignatureImpact.StatusAoE or SignatureImpact.Pin or SignatureImpact.Bleed or SignatureImpact.Burn
                or SignatureImpact.Pierce or SignatureImpact.Shock or SignatureImpact.Decay && !direct)
                return;
            signatureRoundReady[(int)id] = Now + 0.3f;
            // An axis shorter than 0.1 falls back to the current aim, which keeps the offsets and
            // fragment angles below well defined.
            axis = axis.sqrMagnitude > 0.01f ? axis.normalized : Aim;
            // Extra damage is 10% of the round's damage, clamped to 3–7: damage 20 gives 3, 50
            // gives 5 and 100 gives 7.
            float portion = Mathf.Clamp(damage * 0.1f, 3f, 7f);
            switch (profile.Impact)
            {
                case SignatureImpact.Pin:
                    BattleSystems.Inflict(Player, direct, id, Affliction.Slow, 0.72f);
                    break;
                case SignatureImpact.Bleed:
                    BattleSystems.Inflict(Player, direct, id, Affliction.Bleed, 1.2f, portion * 0.6f);
                    break;
                case SignatureImpact.Burn:
                    BattleSystems.Inflict(Player, direct, id, Affliction.Burn, 1.2f, portion * 0.55f);
                    break;
                case SignatureImpact.Shock:
                    BattleSystems.Inflict(Player, direct, id, Affliction.Shock, 1.1f);
                    break;
                case SignatureImpact.Decay:
                    BattleSystems.Inflict(Player, direct, id, Affliction.Decay, 1.1f, portion * 0.4f);
                    break;
                case SignatureImpact.Mark:
                    Schedule(id, 0.38f, where - axis * 0.25f, axis, 1.75f, portion);
                    break;
                case SignatureImpact.Echo:
                    Schedule(id, 0.2f, where - axis * 1.8f, axis, 3.3f, portion, true);
                    break;
                case SignatureImpact.Flak:
                    // Three fragments fan out at −32°, 0° and +32° from just behind the impact
                    // point.
                    for (int i = -1; i <= 1; i++)
                        HeroMissile.LaunchFragment(Player, id, where - axis * 0.38f,
                            Quaternion.Euler(0f, 0f, i * 32f) * axis, direct, portion);
                    break;
                case SignatureImpact.Seek:
                    // Two homing fragments fly at ±28°, stepping by 2 so that no center shot is
                    // fired.
                    for (int i = -1; i <= 1; i += 2)
                        HeroMissile.LaunchFragment(Player, id, where - axis * 0.35f,
                            Quaternion.Euler(0f, 0f, i * 28f) * axis, direct, portion, true);
                    break;
                case SignatureImpact.Pull:
                    foreach (var foe in Combat.Nearby(Player, where - axis * 0.2f, 2.6f).Take(2))
                        Combat.Pull(Player, foe, where, 8f);
                    break;
                case SignatureImpact.Poison:
                    PoisonZone(id, where - axis * 0.3f, portion * 0.65f, 1.55f, 1.5f);
                    break;
                case SignatureImpact.Pierce:
                    // Hits the first enemy other than the direct target within 4.8 units whose
                    // direction from the impact has a dot product of at least 0.91 with the axis,
                    // which is roughly a 24.5° cone ahead.
                    Player beyond = Combat.Nearby(Player, where, 4.8f)
                        .FirstOrDefault(foe => foe != direct &&
                            Vector2.Dot(((Vector2)foe.transform.position - where).normalized, axis) >= 0.91f);
                    if (beyond) Combat.Bonus(Player, beyond, portion, id, 3f);
                    break;
                case SignatureImpact.Rattle:
                    // Slaanesh is left out of the Rattle burst, though its visual below is still
                    // emitted.
                    if (id != Ability.Slaanesh) Burst(id, where - axis * 0.25f, 1.6f, portion, 5f);
                    break;
            }
            HeroVisuals.Emit(id, where, where + axis * 0.67f, 2, 0.26f);
        }

        /// <summary>
        /// For players this client does not own, the hero received over the network is used when
        /// one has arrived (Count means none) and the player holds it; otherwise the local
        /// selection is used.
        /// </summary>
        internal Ability ActiveHero => !Combat.Owns(Player) && sharedChoice != Ability.Count &&
            Has(sharedChoice) ? sharedChoice : Selected;
        /// <summary>
        /// Count marks an active hero without a CharacterAmmo entry.
        /// </summary>
        internal Ability WeaponHero => CharacterAmmo.TryGet(ActiveHero, out _) ? ActiveHero : Ability.Count;
        /// <summary>
        /// The pre-increment makes every fourth call return true: the 4th, the 8th, and so on.
        /// </summary>
        internal bool CountScrapShot() { return ++scrapShots % 4 == 0; }
        private float scrapHeldUntil, scrapCatchReady;
        /// <summary>
        /// Scrap Plate: a blocked enemy projectile is caught at most once every 2 s and held for 5 s.
        /// </summary>
        internal void CatchScrap()
        {
            if (!Has(Ability.Scrap) || Now < scrapCatchReady) return;
            scrapCatchReady = Now + 2f; scrapHeldUntil = Now + 5f;
        }
        /// <summary>The next enemy hit while scrap is held fires it back for 12 bonus damage.</summary>
        internal void ReleaseScrap(Player target)
        {
            if (Now >= scrapHeldUntil || !Combat.Enemy(Player, target)) return;
            scrapHeldUntil = 0f; Combat.Bonus(Player, target, 12f, Ability.Scrap);
        }

        /// <summary>
        /// Unlike SelectHero, this resets the slot without any per-hero cleanup or broadcast, but
        /// it wipes all war fuel and cooldowns.
        /// </summary>
        internal void ResetSelectionForMatch()
        {
            slot = 0;
            ResetWarMatch();
        }

        /// <summary>
        /// Choosing the slot that is already active does nothing, so there is no cleanup and no
        /// RPC. The outgoing hero is read before slot changes, because the cleanup below is keyed
        /// on it.
        /// </summary>
        private void SelectHero(int index)
        {
            if (index == slot) return;
            Ability previous = Selected;
            followShots = 0;
            ClearWar();
            if (previous == Ability.Slaanesh) resonance.Clear();
            if (previous == Ability.DarkAgeHumanity) ResetTechnologyPoint();
            if (previous == Ability.DarkKing) ResetDarkPoint();
            HeroRule rule;
            // Any running hero mode is ended before the slot changes.
            if (Active(out rule)) EndMode(false);
            signatureShield = signatureShieldUntil = 0f;
            ClearCrusadeWard();
            ResetAscension(false);
            if (previous == Ability.Imperator)
            {
                imperialChannelUntil = imperialSlashUntil = 0f;
                imperialWard = false;
            }
            // Only fields and queued sequences created by the outgoing hero are removed; entries
            // from other heroes stay.
            fields.RemoveAll(field => field.Ability == previous);
            sequences.RemoveAll(sequence => sequence.Item2 == previous);
            // The player is taken out of the shared arcFields set only when its current field
            // belongs to the outgoing hero.
            if (fieldId == previous) { arcFields.Remove(this); fieldId = Ability.Count; fieldUntil = 0f; }
            portalUntil = 0f;
            // Summons that are still alive are told to expire, and the list is then emptied.
            foreach (var actor in summons) if (actor) actor.Expire();
            summons.Clear();
            slot = index;
            // After the slot changes, sharedChoice holds the new hero, which is both passed to
            // CrusadeChangedHero and sent to other clients.
            sharedChoice = Selected;
            CrusadeChangedHero(previous, sharedChoice);
            if (Plugin.Online)
                NetworkingManager.RPC_Others(typeof(CombatState), nameof(ApplyChoice),
                    Plugin.Point, Player.data.view.ViewID, (int)sharedChoice);
        }

        /// <summary>
        /// Receives another client's hero choice. It ignores messages when combat is inactive, when
        /// the point does not match, when the ability has no rule, and for dead or locally owned
        /// players, since owners set their own choice.
        /// </summary>
        [UnboundRPC]
        private static void ApplyChoice(int point, int source, int ability)
        {
            if (!Combat.Active || Plugin.Point != point || !HeroRules.TryGet((Ability)ability, out _)) return;
            Player synced = Combat.Find(source);
            if (!Combat.Alive(synced) || Combat.Owns(synced)) return;
            CombatState state = Combat.Attach(synced);
            // A state left over from a different point is fully reset before the choice is
            // applied.
            if (state.point != point) state.ResetState(true);
            if (!state.Has((Ability)ability)) return;
            // The field is kept only if it already belongs to the new hero; any other field is
            // dropped, and portal and visuals are cleared.
            if (state.fieldId != (Ability)ability)
            { arcFields.Remove(state); state.fieldId = Ability.Count; state.fieldUntil = 0f; }
            state.portalUntil = 0f;
            HeroVisuals.Clear(synced);
            state.sharedChoice = (Ability)ability;
        }

        /// <summary>
        /// Attaches a zero-range Infect zone to the target that deals damage over `hits` ticks. Its
        /// duration is hits × 0.35 + 0.15, so 3 hits last 1.2 s. The field with Target set is
        /// written back to the last entry of fields, which is where Zone's new field is expected to
        /// be.
        /// </summary>
        internal void FollowUp(Ability id, Player target, float damage, int hits)
        {
            HeroRule rule = new HeroRule { Duration = hits * 0.35f + 0.15f,
                                           Range = 0f, Damage = damage, Power = Power.Infect };
            HeroField field = Zone(id, rule, target.transform.position, Vector2.zero, 0.33f, hits);
            field.Target = target;
            fields[fields.Count - 1] = field;
        }
        /// <summary>
        /// PrimarchBlock increments this each time a locally owned Guilliman blocks.
        /// </summary>
        internal int CodexOrder { get; private set; }
        /// <summary>
        /// PrimarchBlock sets this to the normalized aim at the moment of each such block.
        /// </summary>
        internal Vector2 CodexBearing { get; private set; }

        /// <summary>
        /// Returns the in-game combo text for each primarch hero, and an empty string for any other
        /// hero.
        /// </summary>
        internal static string PrimarchComboDescription(Ability id)
        {
            switch (id)
            {
                case Ability.Guilliman: return "Обычный блок перенаправляет летящие болты по прицелу один раз за полёт. После навыка первое попадание за 4 с завершает манёвр Кодекса и пополняет магазин.";
                case Ability.Magnus: return "Раз в 5 с блок выпускает три самонаводящихся психических ядра по направлению прицела.";
                case Ability.Angron: return "Раз в 5 с блок запускает направленный удар ярости с задержкой 0,15 с.";
                case Ability.Lion: return "После навыка первое попадание за 4 с ненадолго останавливает движение цели.";
                case Ability.Dorn: return "Раз в 5 с блок укрепляет позицию щитом до 24 ОЗ на 2,5 с.";
                case Ability.Perturabo: return "После навыка первый рикошет или удар о стену за 4 с выпускает два осколка вдоль поверхности.";
                case Ability.Vulkan: return "После навыка первое попадание за 4 с по горящей цели восстанавливает до 18 ОЗ.";
                case Ability.Russ: return "Раз в 5 с после полученного прямого урона отвечает ударом по видимому врагу в пределах 5 ед.";
                case Ability.Corax: return "После навыка первое попадание за 4 с вызывает дополнительную атаку из исходной позиции, если между ней и целью нет стены. В первые 2 с тень поглощает прямой урон одной вражеской пули.";
                case Ability.Fulgrim: return "После навыка первое попадание за 4 с кратко ослабляет стрельбу цели.";
                case Ability.Curze: return "После навыка первое попадание за 4 с отталкивает цель от точки атаки.";
                case Ability.Sanguinius: return "Первое попадание в полёте после навыка выпускает два пера, способные поразить другие цели.";
                case Ability.Mortarion: return "Первое попадание после навыка по уже отравленной цели оставляет в месте удара отдельный чумной очаг.";
                default: return "";
            }
        }

        private void ResetPrimarchCombos()
        {
            // The chained assignment sets all four timers to 0 and clears the armed hero with the
            // Count marker.
            primarchComboHero = Ability.Count; primarchComboUntil = primarchBlockReady =
                primarchReplyReady = coraxDecoyUntil = 0f;
        }

        private void ArmPrimarchCombo(Ability id)
        {
            // Only these nine heroes arm an on-hit combo; Magnus, Angron, Dorn and Russ use the
            // block and retaliation hooks instead.
            if (id is not (Ability.Guilliman or Ability.Lion or Ability.Perturabo or Ability.Vulkan
                     or Ability.Corax or Ability.Fulgrim or Ability.Curze or Ability.Sanguinius
                     or Ability.Mortarion)) return;
            primarchComboHero = id; primarchComboUntil = Now + 4f;
            // The cast origin is recorded for Corax's visibility check and decoy visual.
            primarchCastOrigin = transform.position;
            if (id == Ability.Corax) coraxDecoyUntil = Now + 2f;
        }

        /// <summary>
        /// Runs the hero's block combo. Most heroes share a 5 s cooldown, which is set only after
        /// an effect has actually fired.
        /// </summary>
        internal void PrimarchBlock()
        {
            if (!Acting) return;
            if (Selected == Ability.DeathJester && Combat.Owns(Player))
            {
                // A locally owned DeathJester re-aims every pending sequence of its own that has
                // the Item7 flag and has not yet come due. The tuple copy is written back into the
                // list so the change takes effect, and there is no cooldown.
                for (int i = 0; i < sequences.Count; i++)
                {
                    var sequence = sequences[i];
                    if (sequence.Item2 != Ability.DeathJester || !sequence.Item7 || sequence.Item1 <= Now) continue;
                    sequence.Item4 = Aim; sequence.Item3 = transform.position; sequences[i] = sequence;
                }
                return;
            }
            if (Selected == Ability.Guilliman && Combat.Owns(Player))
            { CodexBearing = Aim.normalized; CodexOrder++; return; }
            if (Now < primarchBlockReady) return;
            Ability id = Selected;
            Vector2 origin = transform.position, aim = Aim;
            switch (id)
            {
                case Ability.Magnus:
                    // Fires three homing fragments at −18°, 0° and +18° around the aim.
                    for (int i = -1; i <= 1; i++)
                        HeroMissile.LaunchFragment(Player, id, origin,
                            Quaternion.Euler(0f, 0f, i * 18f) * aim, null, 11f, true);
                    break;
                case Ability.Angron:
                    HeroVisuals.Emit(id, origin, ForwardPoint(origin, aim, 7.5f), 8, 0.25f);
                    Schedule(id, 0.15f, origin, aim, 7.5f, 20f, true);
                    break;
                case Ability.Tiberos:
                    // If the chariot fails to launch, the method returns before the cooldown, so
                    // the block can be used again at once.
                    if (!ArcanaProjectiles.LaunchChariot(Player)) return;
                    break;
                case Ability.Dorn:
                    // The ward is 10% of max health capped at 24: a max of 150 gives 15, and 300
                    // gives 24.
                    CrusadeWard(Mathf.Min(24f, Max * 0.1f), 2.5f, id, null);
                    HeroVisuals.Attach(id, Player, 44, 2.5f);
                    break;
                // Heroes without a block combo return before the cooldown is set.
                default: return;
            }
            primarchBlockReady = Now + 5f;
        }

        /// <summary>
        /// Returns true once per decoy window for an enemy attacker and then closes the window, so
        /// only one bullet is affected.
        /// </summary>
        internal bool CoraxDecoy(Player attacker)
        {
            if (!Acting || Selected != Ability.Corax || Now >= coraxDecoyUntil ||
                !Combat.Enemy(attacker, Player)) return false;
            coraxDecoyUntil = 0f;
            HeroVisuals.Emit(Ability.Corax, primarchCastOrigin, transform.position, 2, 0.3f);
            return true;
        }

        /// <summary>
        /// Russ strikes back at most once every 5 s. The attacker must be an enemy, alive, not
        /// blocking, visible and within 5 units, and the damage must not be secondary or periodic.
        /// </summary>
        internal void PrimarchRetaliation(Player attacker, float delivered)
        {
            if (!Acting || Selected != Ability.Russ || Combat.Secondary || Combat.Periodic ||
                !Combat.Enemy(Player, attacker) || !Combat.Alive(attacker) || Now < primarchReplyReady ||
                Vector2.Distance(transform.position, attacker.transform.position) > 5f ||
                !Combat.Visible(transform.position, attacker) || attacker.data.block.IsBlocking()) return;
            primarchReplyReady = Now + 5f;
            // The reply deals 35% of the damage received, capped at 18: 30 received gives 10.5,
            // and 60 gives 18.
            Combat.Bonus(Player, attacker, Mathf.Min(18f, delivered * 0.35f), Ability.Russ);
            HeroVisuals.Emit(Ability.Russ, transform.position, attacker.transform.position, 6, 0.3f);
        }

        /// <summary>
        /// Uses the armed on-hit combo inside its 4 s window; Perturabo reacts to wall hits, every
        /// other hero to hits on enemies.
        /// </summary>
        internal void PrimarchImpact(Ability id, Player target, Vector2 hit, Vector2 velocity)
        {
            if (!Acting || Selected != id || primarchComboHero != id || Now >= primarchComboUntil) return;
            if (id == Ability.Perturabo)
            {
                // Perturabo uses only hits with no target and real movement; the short raycast
                // reaches 0.55 units before and after the impact along the bullet's direction to
                // find the wall.
                if (target || velocity.sqrMagnitude < 0.01f) return;
                Vector2 direction = velocity.normalized;
                RaycastHit2D wall = Combat.FindWall(hit - direction * 0.55f, hit + direction * 0.55f);
                if (!wall.collider) return;
                primarchComboHero = Ability.Count;
                // Two fragments slide along the wall surface in opposite directions, tilted
                // slightly away from it and spawned 0.34 units off the wall.
                Vector2 side = Vector2.Perpendicular(wall.normal);
                for (int sign = -1; sign <= 1; sign += 2)
                    HeroMissile.LaunchFragment(Player, id, wall.point + wall.normal * 0.34f,
                        side * sign + wall.normal * 0.25f, null, 12f);
                return;
            }
            // A hit on a blocking, dead or friendly target keeps the combo armed for a later hit.
            if (!Combat.Alive(target) || !Combat.Enemy(Player, target) || target.data.block.IsBlocking()) return;
            switch (id)
            {
                case Ability.Guilliman: Reload(); break;
                case Ability.Lion: Combat.ApplyStasis(Player, target, id, 0.8f, 0.32f); break;
                case Ability.Vulkan:
                    // The Vulkan, Corax, Sanguinius and Mortarion checks return before the combo
                    // is cleared, so an unsuitable hit leaves it ready for the next hit in the
                    // window.
                    if (!Combat.Attach(target).Afflicted(Affliction.Burn)) return;
                    // Heals 8% of max health, capped at 18.
                    Heal(Mathf.Min(18f, Max * 0.08f));
                    break;
                case Ability.Corax:
                    if (!Combat.Visible(primarchCastOrigin, target)) return;
                    Combat.Bonus(Player, target, 11f, id);
                    HeroVisuals.Emit(id, primarchCastOrigin, hit, 2, 0.28f);
                    break;
                case Ability.Fulgrim:
                    BattleSystems.Inflict(Player, target, id, Affliction.Shock, 1.65f);
                    break;
                case Ability.Curze:
                    Vector2 away = velocity.sqrMagnitude > 0.01f ? velocity.normalized : Aim;
                    // Pulling toward a point one unit past the target along the bullet's path
                    // pushes the target away from the shot.
                    Combat.Pull(Player, target, (Vector2)target.transform.position + away, 7f);
                    break;
                case Ability.Sanguinius:
                    if (!Flying) return;
                    Vector2 heading = velocity.sqrMagnitude > 0.01f ? velocity.normalized : Aim;
                    for (int sign = -1; sign <= 1; sign += 2)
                        HeroMissile.LaunchFragment(Player, id, hit - heading * 0.4f,
                            Quaternion.Euler(0f, 0f, sign * 25f) * heading, target, 10f);
                    break;
                case Ability.Mortarion:
                    if (!Combat.Attach(target).Afflicted(Affliction.Poison)) return;
                    PoisonZone(id, hit, 8f, 1.5f, 1.8f);
                    break;
                default: return;
            }
            primarchComboHero = Ability.Count;
        }

        /// <summary>
        /// Runs a primarch ultimate and returns false for heroes without one here.
        /// </summary>
        private bool PrimarchUltimate(Ability id, Vector2 origin)
        {
            Vector2 aim = Aim, side = Vector2.Perpendicular(aim);
            switch (id)
            {
                case Ability.Lion:
                    AscensionWard(id, 0.2f, 3f);
                    Move(TravelPoint(origin, aim, 4f));
                    PrimarchCut(id, origin, aim, 6, 1.8f, 36f, 12f);
                    Schedule(id, 0.42f, transform.position, aim, 7, 28f, true);
                    return true;
                case Ability.Dorn:
                    Vector2 bastion = AimPoint(origin, 10f);
                    AscensionWard(id, 0.28f, 4f);
                    // The bastion field is placed only when no field is active or the active one
                    // is already Dorn's, so another hero's field is not replaced.
                    if (fieldUntil <= Now || fieldId == id)
                        Field(id, Power.GodPurge, bastion, 3.8f, 4.1f, 0f, true);
                    HeroVisuals.Attach(id, Player, 44, 3.8f);
                    Schedule(id, 0.85f, bastion, aim, 10, 32f, true);
                    Schedule(id, 1.15f, origin, aim, 10, 32f, true);
                    return true;
                case Ability.Perturabo:
                    // The three beats fall at 4.5, 6.95 and 9.4 units, landing at 0.4, 0.78 and
                    // 1.16 s. Structural Breach is applied to up to three enemies per beat at cast
                    // time, not when the delayed strike lands.
                    for (int i = 0; i < 3; i++)
                    {
                        Vector2 beat = ForwardPoint(origin, aim, 4.5f + i * 2.45f);
                        HeroVisuals.Emit(id, beat, beat + side * 2.1f, 40, 0.4f + i * 0.38f);
                        Schedule(id, 0.4f + i * 0.38f, beat, aim, 2.1f, 34f, false);
                        foreach (var foe in Combat.Nearby(Player, beat, 2.1f).Take(3))
                            BattleSystems.Inflict(Player, foe, id, Affliction.StructuralBreach, 2.2f);
                    }
                    return true;
                case Ability.Russ:
                    Move(TravelPoint(origin, aim, 7f));
                    // The heal needs at least one hit from the cut and gives 18% of max health,
                    // capped at 55.
                    if (PrimarchCut(id, origin, aim, 8f, 2.2f, 44f, 12f) > 0)
                        Heal(Mathf.Min(55f, Max * 0.18f));
                    return true;
                case Ability.Corax:
                    primarchCastOrigin = origin;
                    // Max keeps a longer decoy window that is already running instead of cutting
                    // it short.
                    coraxDecoyUntil = Mathf.Max(coraxDecoyUntil, Now + 2f);
                    Move(TravelPoint(origin, aim, 5.5f));
                    HeroVisuals.Emit(id, origin, transform.position, 38, 0.55f);
                    Schedule(id, 0.35f, origin, aim, 10, 33f, true);
                    PrimarchCut(id, transform.position, aim, 6, 2f, 35f, 8f);
                    return true;
                case Ability.Curze:
                    HeroRule rule, profile;
                    // Curze enters its mode only if no mode is already active and it has a rule.
                    if (!Active(out rule) && HeroRules.TryGet(id, out profile))
                        Mode(id, profile, 0f, 1, 1f, 1f);
                    Beam(id, origin, aim, 8.5f, 2.2f, 27f, 6f, Affliction.Slow, 2.5f, 0f, 36);
                    return true;
                case Ability.Fulgrim:
                    // Shocks up to three enemies within 8 units whose direction has a dot product
                    // above 0.85 with the aim, which is roughly a 31.8° cone.
                    foreach (var foe in Combat.Nearby(Player, origin, 8f)
                        .Where(foe => Vector2.Dot(aim, ((Vector2)foe.transform.position - origin)
                            .normalized) > 0.85f).Take(3))
                    {
                        BattleSystems.Inflict(Player, foe, id, Affliction.Shock, 1.85f);
                    }
                    // Three strikes fan out at −11°, 0° and +11°, landing at 0.2, 0.38 and 0.56 s;
                    // the center one deals 34 and the sides deal 20.
                    for (int i = -1; i <= 1; i++)
                    {
                        Vector2 fan = Quaternion.Euler(0f, 0f, i * 11f) * aim;
                        HeroVisuals.Emit(id, origin, ForwardPoint(origin, fan, 10f),
                            36, 0.35f + 0.17f * (i + 1));
                        Schedule(id, 0.2f + 0.18f * (i + 1), origin, fan, 10,
                            i == 0 ? 34f : 20f, true);
                    }
                    return true;
            }
            return false;
        }
        /// <summary>
        /// A primarch cut is a beam with no affliction. It returns Beam's count, which Russ treats
        /// as the number of targets hit.
        /// </summary>
        private int PrimarchCut(Ability id, Vector2 origin, Vector2 aim, float range,
            float width, float damage, float push)
        {
            return Beam(id, origin, aim, range, width, damage, push, null, 0f, 0f, 36);
        }
        internal static bool WarHero(Ability id)
        {
            // Only these two heroes use the war energy system.
            return id == Ability.Thunderfang || id == Ability.Crookeye;
        }

        private static int WarIndex(Ability id)
        {
            // Subtracts a fixed offset from the enum value to index warFuel, warReady, warNames
            // and warTips. WarGain's `1 - index` expects the two war heroes to map to 0 and 1.
            return (int)id - 205;
        }

        /// <summary>
        /// Fuel runs from 0 to 1; heroes that are not war heroes always report 0.
        /// </summary>
        internal float WarEnergy => !WarHero(Selected) ? 0f : warFuel[WarIndex(Selected)];

        /// <summary>
        /// The `0%` format scales the fraction, so 0.75 is shown as "75%".
        /// </summary>
        internal string WarStatus => $"ВАААГХ! {WarEnergy:0%} · Заряды {imbued}";

        /// <summary>
        /// A focused volley shows its own count label; otherwise the count is shown when charges
        /// remain, and the war-cry label when they do not.
        /// </summary>
        internal string WarHint => !focusedVolley ? imbued > 0 ? $"Залпы ×{imbued}" : "ВАААГХ!" : $"Сведение ×{imbued}";

        internal static string WarName(Ability id, AbilityAction action)
        {
            return warNames[WarIndex(id), (int)action];
        }

        internal static string WarDescription(Ability id)
        {
            // The cooldown line reads warCD entries 0, 1, 4 and 2 for the Q, E, F and R keys.
            return warTips[WarIndex(id)] +
                $"\nQ {warCD[0]} с · E {warCD[1]} с · F {warCD[4]} с · R {warCD[2]} с при 100%";
        }

        /// <summary>
        /// A match reset clears stored fuel and cooldowns too, while ClearWar alone keeps them when
        /// the hero is switched.
        /// </summary>
        private void ResetWarMatch()
        {
            ClearWar();
            Array.Clear(warFuel, 0, warFuel.Length);
            Array.Clear(warReady, 0, warReady.Length);
        }

        private void ClearWar()
        {
            warGuards.Remove(this);
            warRounds.Clear();
            imbued = intercepts = sequence = 0;
            focusedVolley = false;
            warRepeat = wardEnd = nextShot = nextIncome = nextInk = warPulse = 0f;
            dartFlying = false;
            warActive = Ability.Count;
        }

        /// <summary>
        /// Adds fuel to the selected war hero, capped at 1. With the WarCry bond the other war hero
        /// gains a quarter as much: a gain of 0.2 gives +0.2 here and +0.05 there.
        /// </summary>
        private void WarGain(float amount)
        {
            if (!Acting || !WarHero(Selected)) return;
            int index = WarIndex(Selected);
            warFuel[index] = Mathf.Min(1f, warFuel[index] + amount);
            if (HasCrusadeBond(CrusadeBond.WarCry))
                warFuel[1 - index] = Mathf.Min(1f, warFuel[1 - index] + amount * 0.25f);
        }

        private bool Reprise(Ability id, AbilityAction a)
        {
            // While the repeat window is open, Crookeye's secondary counts as a free recast.
            return a == AbilityAction.Secondary && id == Ability.Crookeye && warRepeat > Now;
        }

        /// <summary>
        /// The checks run in this order: no skill name means no skill, a reprise ignores the
        /// cooldown, then the stored cooldown applies, and the ultimate also needs WarEnergy at 1
        /// or more.
        /// </summary>
        private AbilityAvailability WarAvailability(Ability id, AbilityAction a)
        {
            if (WarName(id, a).Length == 0)
                return new AbilityAvailability("Нет навыка");
            if (Reprise(id, a))
                return new AbilityAvailability("", 0f, 1, warRepeat - Now);
            float cooldown = warReady[WarIndex(id), (int)a] - Now;
            if (cooldown > 0f)
                return new AbilityAvailability("Откат", cooldown);
            if (a == AbilityAction.Ultimate && WarEnergy < 1f)
                return new AbilityAvailability("Нужен заряд");
            return new AbilityAvailability();
        }
    }
}
