/*
 * A per-player component that holds hero-power combat state: the owned hero choices and the
 * selected slot, the timed mode with its end time, ward and charges, absolute-time cooldown
 * arrays, slow and freeze timers, and bonuses derived from the deck. Update rereads the deck every
 * quarter second through Choices and ReadBuild. While the player is acting, it then runs
 * formation, expansion, mode expiry and the Tick methods. Mode multiplies movement and size, and
 * DropBuffs divides them back, so the two must stay paired. Incoming passes enemy damage through a
 * fixed chain of reductions, ward absorption, counters and a revive that works once per point.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace CyroTix
{
    public sealed partial class CombatState : MonoBehaviour
    {
        internal Player Player { get; private set; }
        float Now => Time.time;
        float Max => Player.data.maxHealth;
        /// <summary>
        /// True only while Combat is active and the player is both alive and accepted by
        /// Combat.Owns; Update uses this to decide between ticking and tearing state down.
        /// </summary>
        internal bool Acting { get { return Combat.Active && Combat.Alive(Player) && Combat.Owns(Player); } }
        /// <summary>
        /// Freezes from an earlier point never count, because point must match Plugin.Point; the
        /// freeze window runs from freezeStart up to, but not including, frozen.
        /// </summary>
        internal bool Frozen { get { return Combat.Active && point == Plugin.Point && Now >= freezeStart && Now < frozen; } }
        internal bool Flying { get { HeroRule r; return Active(out r) && r.Flight; } }
        internal bool Boosting
        {
            get
            {
                // Six powers count as boosting; all other powers, and no active mode, return
                // false.
                HeroRule r; return Active(out r) && (r.Power == Power.Roar || r.Power == Power.Berserk || r.Power == Power.Tactics || r.Power == Power.Forge || r.Power == Power.Implants || r.Power == Power.Rush);
            }
        }
        internal float GunDamage
        {
            // Berserk gives a 1.48 multiplier and Roar gives 1.27; with no mode or any other power
            // the multiplier is 1.
            get { HeroRule r; if (Active(out r) && r.Power == Power.Berserk) return 1.48f; if (Active(out r) && r.Power == Power.Roar) return 1.27f; return 1f; }
        }
        /// <summary>
        /// Scans every current card on each call, so this is a linear search; it returns false when
        /// the Player reference is missing.
        /// </summary>
        internal bool Has(Ability key)
        {
            if (!Player) return false;
            foreach (CardInfo card in Player.data.currentCards)
                if (card && card.GetComponent<GrimdarkCard>() is GrimdarkCard owned && owned.Ability == key) return true;
            return false;
        }
        internal bool HasAny { get { return Combat.Alive(Player) && Player.data.currentCards.Any(card => card && card.GetComponent<GrimdarkCard>() != null); } }
        /// <summary>
        /// Ability.Count serves as the "none" value when no hero is owned; the slot wraps, so with
        /// three choices a slot of 4 picks choices[1].
        /// </summary>
        internal Ability Selected { get { return choices.Count == 0 ? Ability.Count : choices[slot % choices.Count]; } }
        /// <summary>
        /// The ready entries hold absolute times: with ready at 12.5 and Now at 10 this returns
        /// 2.5, and any past time gives 0.
        /// </summary>
        internal float Cooldown(Ability key) { return Mathf.Max(0f, ready[(int)key] - Now); }
        /// <summary>
        /// The out rule is assigned even when the mode has expired, so callers must check the
        /// return value and not just the rule.
        /// </summary>
        internal bool Active(out HeroRule rule) { rule = activeRule; return rule != null && Now < ends; }
        internal float Remaining { get { return Mathf.Max(0f, ends - Now); } }
        internal Vector2 Aim
        {
            get
            {
                Vector2 value = Player.data.aimDirection;
                // A squared length of 0.04 is an aim of length 0.2; shorter aims fall back to the
                // input's last aim, and then to Vector2.right.
                if (value.sqrMagnitude <= 0.04f && Player.data.input)
                    value = Player.data.input.lastAimDirection;
                return value.sqrMagnitude > 0.04f ? value.normalized : Vector2.right;
            }
        }
        void Awake()
        {
            Player = GetComponent<Player>();
            // Clears cooldowns but not allies on first creation.
            ResetState(true, false);
        }
        /// <summary>
        /// Keeps cooldowns and allies when disabled, so re-enabling within a point does not refresh
        /// abilities.
        /// </summary>
        void OnDisable() { ResetState(false, true); }
        internal void ResetState(bool resetCooldowns = true, bool preserveAllies = false)
        {
            followShots = 0;
            ClearWar();
            // DropBuffs must run while movementFactor and sizeFactor still hold their values, so
            // that stats are divided back before the mode fields are cleared.
            DropBuffs(); ResetFormation(); ResetExpansion(); ResetAscension(resetCooldowns); ResetPrimarchCombos(); ResetEternal(resetCooldowns);
            // The preserveAllies check guards only ResetAllies; ResetAge and the calls after it
            // always run.
            if (!preserveAllies) ResetAllies(resetCooldowns); ResetAge(resetCooldowns); ResetDarkPoint(); ResetTechnologyPoint();
            HeroVisuals.Clear(Player);
            if (flightSurfaces) flightSurfaces.Hide();
            // Storing the current point here stops Update from resetting again on the next frame.
            point = Plugin.Point; active = Ability.Count; activeRule = null;
            ends = frozen = freezeStart = slowed = ward = nextTick = sampleAt = 0f; locked = false; charges = scrapShots = 0; guardRelayAt = 0f;
            sharedChoice = Ability.Count; fields.Clear(); resonance.Clear(); stormNodes.Clear(); signatureShield = signatureShieldUntil = 0f; ClearCrusadeWard(); angelLandingAt = 0f; nextFeatherFan = bladeHealAt = 0f; history.Clear();
            // Cooldowns and the revive flag are cleared only when resetCooldowns is set.
            if (resetCooldowns) { Array.Clear(ready, 0, ready.Length); Array.Clear(signatureReady, 0, signatureReady.Length); Array.Clear(signatureRoundReady, 0, signatureRoundReady.Length); Array.Clear(secondaryReady, 0, secondaryReady.Length); Array.Clear(specialReady, 0, specialReady.Length); switchReady = 0f; revivedThisPoint = false; }
        }
        /// <summary>
        /// Stops the mode without finish effects if the removed ability was active, drops its
        /// fields and sequences, clears its arc field and rebuilds the choice list.
        /// </summary>
        internal void Invalidate(Ability ability)
        {
            if (active == ability) EndMode(false);
            fields.RemoveAll(field => field.Ability == ability);
            sequences.RemoveAll(sequence => sequence.Ability == ability);
            if (fieldId == ability) { fieldUntil = 0f; fieldId = Ability.Count; arcFields.Remove(this); }
            Choices();
        }
        /// <summary>
        /// Builds the list of distinct owned abilities that have a HeroRule, sorted by enum value
        /// and cut to HeroLimit. For example, with five such heroes and a limit of three, the three
        /// lowest are kept. An out-of-range slot goes back to 0.
        /// </summary>
        void Choices()
        {
            choices.Clear();
            if (!Player || Player.data == null) return;
            foreach (CardInfo card in Player.data.currentCards)
                if (card && card.GetComponent<GrimdarkCard>() is GrimdarkCard owned && HeroRules.TryGet(owned.Ability, out HeroRule unused) && !choices.Contains(owned.Ability))
                    choices.Add(owned.Ability);
            choices.Sort();
            if (choices.Count > Plugin.HeroLimit) choices.RemoveRange(Plugin.HeroLimit, choices.Count - Plugin.HeroLimit);
            if (slot >= choices.Count) slot = 0;
        }
        void Update()
        {
            if (point != Plugin.Point) ResetState();
            // The deck is resampled every 0.25 seconds, not every frame, so choices and build
            // bonuses can lag a card change by up to that long.
            if (Now >= buildSampleAt) { buildSampleAt = Now + .25f; Choices(); ReadBuild(); DivineVisuals.UpdatePlayer(Player); CombatHeraldry.UpdatePlayer(this); }
            // When not acting, the mode, fields, war state, wings and formation bonuses are torn
            // down and no ticks run.
            if (!Acting)
            {
                followShots = 0;
                if (warActive != Ability.Count) ClearWar();
                if (active != Ability.Count || fields.Count > 0) { EndMode(false); fields.Clear(); }
                if (flightSurfaces) flightSurfaces.Hide();
                if (buildHealth > 0f || appliedMovement != 1f || appliedJump != 1f) ResetFormation();
                return;
            }
            if (Now >= sampleAt)
            {
                // A position and health sample is taken every 0.25 seconds and 16 are kept, which
                // gives roughly four seconds of history.
                sampleAt = Now + .25f; history.Enqueue((Now, transform.position, Player.data.health));
                while (history.Count > 16) history.Dequeue();
            }
            WarTick();
            UpdateFormation();
            UpdateExpansion();
            // The finish effects run only if the card is still owned; losing the card ends the
            // mode silently, while simple expiry finishes it.
            if (active != Ability.Count && (!Has(active) || Now >= ends)) EndMode(Has(active));
            UpdateFlightSurfaces();
            // Forge spends its single charge at the halfway mark set in Mode: the ward rises to at
            // least 16% of max health and the weapon reloads.
            if (Active(out HeroRule r) && r.Power == Power.Forge && charges == 1 && Now >= nextTick)
            {
                charges = 0; ward = Mathf.Max(ward, Max * .16f); Reload();
                HeroVisuals.Emit(active, transform.position, transform.position, 2, .5f);
            }
            TickMortarionBreath(); TickAscension(); TickFields(); TickEternal(); TickAge(); TickDark(); TickTechnology(); TickStormNodes(); TickAngelLanding();
        }
        void UpdateFlightSurfaces()
        {
            if (!Plugin.FxEnabled || !Active(out HeroRule rule) || !rule.Flight) { if (flightSurfaces) flightSurfaces.Hide(); return; }
            // The wing mesh is rebuilt only when the flying ability changes; otherwise the same
            // mesh is posed again.
            if (!flightSurfaces || flightAppearance != active)
            {
                if (flightSurfaces) Destroy(flightSurfaces.gameObject);
                flightAppearance = active;
                flightSurfaces = BattleWingMesh.Create(transform, active, HeroVisuals.Tint(active));
            }
            float remaining = ends - Now; float age = Mathf.Max(0f, rule.Duration - remaining);
            // Entry drops below 1 in the last ~0.28 s, folding the wings, and spread rises from
            // .35 to 1 over the first ~0.31 s. For example, with 0.1 s left, entry is .36 and
            // spread is scaled by Lerp(.55,1,.36) ≈ .71.
            float entry = Mathf.Clamp01(remaining * 3.6f); float spread = Mathf.SmoothStep(.35f, 1f, age * 3.2f) * Mathf.Lerp(.55f, 1f, entry);
            float horizontal = Player.data.input ? Player.data.input.direction.y : 0f;
            flightSurfaces.Pose(age, spread, entry, horizontal * .54f, 1);
        }
        /// <summary>
        /// Shield is a fraction of max health, so shield .3 with 200 max gives a 60 ward. The
        /// movement and size factors are stored so that DropBuffs can divide out exactly what was
        /// applied here.
        /// </summary>
        void Mode(Ability id, HeroRule rule, float shield = 0f, int shots = 0, float movement = 1f, float size = 1f)
        {
            active = id; activeRule = rule; modeReplyUsed = modeShotUsed = false; ends = Now + rule.Duration; anchor = transform.position; direction = Aim;
            saveHealth = Player.data.health; ward = shield * Max; charges = shots; nextTick = Now + rule.Duration * .5f;
            movementFactor = movement; sizeFactor = size; Player.data.stats.movementSpeed *= movement; Player.data.stats.sizeMultiplier *= size;
            if (size != 1f) Player.data.stats.WasUpdated();
            // Flight modes get intensity 3, the hidden powers 4, and every other mode 2.
            int intensity = rule.Flight ? 3 : IsHidden(rule.Power) ? 4 : 2;
            HeroVisuals.Attach(id, Player, intensity, rule.Duration);
        }
        void DropBuffs()
        {
            if (Player && Player.data && Player.data.stats)
            {
                // Dividing and then resetting the factors to 1 makes a second call a no-op, so
                // EndMode and ResetState can both call this safely.
                Player.data.stats.movementSpeed /= movementFactor; Player.data.stats.sizeMultiplier /= sizeFactor;
                if (sizeFactor != 1f) Player.data.stats.WasUpdated();
            }
            movementFactor = sizeFactor = 1f;
        }
        internal void ModeBlockReply()
        {
            // Fires at most once per mode, and only when the running mode belongs to the selected,
            // still-owned hero.
            if (modeReplyUsed || !Acting || Frozen || active != Selected || !Active(out HeroRule rule) || !Has(active)) return;
            Vector2 now = transform.position;
            if (active == Ability.Cain)
            {
                Vector2 point = decoyOrigin;
                // If a wall lies within 0.4 along the aim, the reply is skipped but not marked
                // used, so a later block can try again.
                if (Combat.FindWall(point, point + Aim * .4f).collider) return;
                modeReplyUsed = true; HeroMissile.LaunchFragment(Player, active, point, Aim, null, 16f, false);
                HeroVisuals.Emit(active, point, point + Aim * .75f, 18, .2f);
            }
            else if (active == Ability.Celestine && now.y - anchor.y >= 1f)
            {
                // The rise is capped at 5 units, and the heal is 2% of max health per unit, capped
                // at 25; with 200 max and a rise of 3, the heal is min(25, 12) = 12.
                modeReplyUsed = true; float rise = Mathf.Min(5f, now.y - anchor.y); Heal(Mathf.Min(25f, Max * .02f * rise));
                HeroVisuals.Emit(active, now, now + Vector2.up, 6, .35f);
            }
        }
        void EndMode(bool finish)
        {
            // The mode state is cleared before any finish effect runs, so the finish code below
            // reads the saved ended and rule values.
            Ability ended = active; HeroRule rule = activeRule; activeRule = null; active = Ability.Count; ends = ward = 0f; charges = 0; DropBuffs();
            imperialWard = false; HeroVisuals.Detach(Player); if (flightSurfaces) flightSurfaces.Hide();
            // Finish effects need a finishing end, an acting player and a recorded rule.
            if (!finish || !Acting || rule == null) return;
            HeroRule finished = rule; AgeFinished(ended, finished);
            if (ended == Ability.Celestine)
            {
                Vector2 mode = transform.position; ArcanaVisuals.PlaySunBurst(mode); Vector2 forward = Aim;
                // Six petals 60° apart each start 0.65 ahead of the player; their scheduled hits
                // are staggered at 0.12 s + 0.055 s × petal, so the last lands at 0.395 s.
                for (int petal = 0; petal < 6; petal++)
                {
                    Vector2 look = (Vector2)(Quaternion.Euler(0, 0, petal * 60f) * forward);
                    Vector2 origin = mode + look * .65f; Vector2 end = ForwardPoint(origin, look, finished.Range);
                    HeroVisuals.Emit(ended, origin, end, 29, .33f); Schedule(ended, .12f + petal * .055f, origin, look, finished.Range, finished.Damage, true);
                }
            }
            else if (finished.Power == Power.Dive || finished.Power == Power.Implants) Burst(ended, transform.position, finished.Range, finished.Damage, 12f, false);
        }
        /// <summary>
        /// These four powers count as hidden and get visual intensity 4 in Mode.
        /// </summary>
        static bool IsHidden(Power power) { return power == Power.Veil || power == Power.Hunt || power == Power.ShadowFlight || power == Power.Ambush; }
        internal Vector2 Incoming(Vector2 damage, Player attacker, bool lethal)
        {
            // Damage from non-enemies passes untouched. Only the magnitude is reduced below, and
            // the direction of the vector is kept.
            if (!Combat.Enemy(Player, attacker)) return damage;
            damage *= 1f - crusadeGuard;
            if (Has(Ability.Nurgle) && InSporeField(transform.position)) damage *= 0.75f;
            if (Afflicted(Affliction.StructuralBreach)) damage *= 1.18f;
            damage = AbsorbCrusadeWard(SignatureAbsorb(ImperialAnathema(damage)));
            damage = AscensionIncoming(damage);
            // Which resilience path runs depends on the selected hero, not on the active mode.
            damage = Selected == Ability.DarkKing ? DarkIncoming(damage, lethal) : Selected == Ability.DarkAgeHumanity ? TechnologyIncoming(damage, attacker, lethal) : AgeIncoming(damage, attacker, lethal);
            // With no mode running, only the Eternal step applies after this point.
            if (!Active(out HeroRule r)) return EternalIncoming(damage, attacker, lethal);
            Ability active = this.active; float value = damage.magnitude;
            // Ascend keeps 65% of the damage; Celestine lowers that further by its development
            // bonus.
            if (r.Power == Power.Ascend && value > 0f) { value *= .65f - ((active == Ability.Celestine) ? DevelopmentBonus(active) : 0f); RecordDevelopment(active, DevelopmentTrigger.Guard); }
            // Barrier and Anchor cut damage to 64% only while the player stays within Range of the
            // point where the mode began.
            if ((r.Power == Power.Barrier || r.Power == Power.Anchor) && Vector2.Distance(transform.position, anchor) <= r.Range) value *= .64f;
            // The ward absorbs first; for example, ward 20 against 35 damage leaves 15 damage and
            // ward 0. A Dome ward absorbs only while ProjectileDamageProbe is active.
            if (ward > 0f && (r.Power != Power.Dome || ProjectileDamageProbe.Active))
            {
                float absorbed = Mathf.Min(ward, value); value -= absorbed; ward -= absorbed;
                // The imperial ward bursts once, when it is used up, and then turns off.
                if (imperialWard && ward <= .01f) { imperialWard = false; Burst(active, transform.position, 3.25f, 19f, 13f, false); }
                // Counter spends one charge per hit taken while ward remains, striking back at the
                // attacker.
                if (r.Power == Power.Counter && charges > 0 && !Combat.Secondary)
                {
                    charges--; Combat.Bonus(Player, attacker, r.Damage, active, 10f, false, true);
                    if (active == Ability.Sigismund) BattleSystems.Inflict(Player, attacker, active, Affliction.Bleed, 1.45f, 7f);
                    HeroVisuals.Emit(active, transform.position, attacker.transform.position, 1, .3f);
                }
            }
            if (r.Power == Power.MindWard && charges > 0 && !Combat.Secondary)
            {
                // MindWard reflects 35% of the hit, at most 18, and the player takes 58%.
                charges--; Combat.Bonus(Player, attacker, Mathf.Min(18f, value * .35f), active, 0f, false, true); value *= .58f;
            }
            Vector2 result = EternalIncoming(damage.normalized * value, attacker, lethal); value = result.magnitude;
            // The revive grants one extra respawn rather than reducing this hit. It needs lethal
            // damage that still exceeds health after the reductions, a charge, and no earlier
            // revive this point.
            if (lethal && value > Player.data.health && charges > 0 && !revivedThisPoint && (r.Power == Power.Return || r.Power == Power.Grace))
            {
                charges = 0; revivedThisPoint = true;
                Player.data.stats.remainingRespawns++;
                if (r.Power == Power.Return) Combat.Bonus(Player, attacker, r.Damage, active, 8f, false, true);
                else
                {
                    Burst(active, transform.position, r.Range, r.Damage, 6f, false);
                    if (active == Ability.Yvraine) foreach (Player enemy in Combat.Nearby(Player, transform.position, r.Range).Take(4)) BattleSystems.Inflict(Player, enemy, active, Affliction.Decay, 2.2f, 6f);
                }
                HeroVisuals.Emit(active, transform.position, transform.position, 2, .6f);
            }
            return damage.normalized * value;
        }
        /// <summary>
        /// Each 'n' buff on each card multiplies the factor, so duplicate cards stack; two 30%
        /// buffs give .7 × .7 = .49. Each step is floored at .1, and the total at .1 with Nurgle or
        /// .2 otherwise.
        /// </summary>
        internal float Resistance()
        {
            float factor = 1f;
            if (!Player || Player.data == null) return factor;
            foreach (CardInfo card in Player.data.currentCards)
                if (card && card.GetComponent<GrimdarkCard>() is GrimdarkCard owned)
                    foreach (CardBuff buff in HeroRules.Buffs(owned.Ability))
                        if (buff.Kind == 'n') factor *= Mathf.Max(.1f, 1f - PowerProfiles.StatAmount(owned.Ability, buff) / 100f);
            if (Active(out HeroRule rule) && (rule.Power == Power.Berserk || rule.Power == Power.Implants)) factor *= .58f;
            return Mathf.Max(Has(Ability.Nurgle) ? .1f : .2f, factor);
        }
        internal void Stasis(float slowSeconds, float freezeSeconds, float delay)
        {
            if (!Acting) return;
            if (point != Plugin.Point) ResetState();
            if (Selected == Ability.DarkKing) { slowSeconds *= .35f; freezeSeconds *= .28f; }
            // Max keeps the longer effect, so a shorter slow or freeze never cuts an existing one
            // short.
            slowed = Mathf.Max(slowed, Now + slowSeconds);
            if (freezeSeconds > 0f) { if (!Frozen) { freezeStart = Now + delay; locked = false; } frozen = Mathf.Max(frozen, Now + delay + freezeSeconds); frozenAt = transform.position; }
        }
        void UpdateExpansion()
        {
            // The ultimate charge fills from 0 to 1 over 22 seconds of acting time whenever the
            // deck holds any ultimate.
            if (deck.Any(BattleSystems.Ultimates.ContainsKey)) ultimateCharge = Mathf.Clamp01(ultimateCharge + Time.deltaTime / 22f);
            UpdateUltimate();
            for (int position = 0; position < statuses.Length; position++)
            {
                ref TimedStatus status = ref statuses[position];
                if (status.Until <= Now) { status = default(TimedStatus); continue; }
                if (status.Damage <= 0f || status.Tick > Now) continue;
                // Status slot 0 ticks every .33 s and the other slots every .55 s; expired slots
                // are reset to default.
                status.Tick = Now + (position == 0 ? .33f : .55f);
                if (Combat.Enemy(status.Source, Player)) Combat.Bonus(status.Source, Player, status.Damage, status.Id, 0f, true, false);
                // The loop stops if a tick leaves the player no longer acting, for example after a
                // lethal tick.
                if (!Acting) break;
            }
        }
        /// <summary>
        /// A relic counts only with faction synergy on and both the hero and the relic card in the
        /// deck.
        /// </summary>
        bool HasRelic(Ability hero, Ability relic) { return Plugin.FactionSynergy && deck.Contains(hero) && deck.Contains(relic); }
        internal IEnumerable<string> ActiveRelics { get { return activeRelics; } }
        internal float AmmoSpecial(Ability id) { return CrusadeProfile(id, true) + (Specialist(Progression.Faction(id)) ? .09f : 0f) + (id == Ability.Magnus && HasRelic(id, Ability.ForceStaff) ? .12f : 0f); }
        /// <summary>
        /// With either relic, Trazyn's cooldowns are cut to 83%.
        /// </summary>
        float RelicCooldown(Ability id, float seconds) { return id == Ability.Trazyn && (HasRelic(id, Ability.ScarabRelic) || HasRelic(id, Ability.ChronometricCube)) ? seconds * .83f : seconds; }
        /// <summary>
        /// activeRelics is cleared in ReadBuild before this runs; each label is added in both
        /// languages through Localization.
        /// </summary>
        void ReadRelics()
        {
            void Label(string ru, string en) { activeRelics.Add(Localization.Text(ru, en)); }
            if (!Plugin.FactionSynergy) return;
            if (HasRelic(Ability.Lucius, Ability.PhoenixBlade)) Label("Клинок Люция", "Lucius' blade");
            if (deck.Contains(Ability.Holofield) && deck.Any(id => Progression.Faction(id) == 10 && HeroRules.TryGet(id, out HeroRule unused))) Label("Голографический танец", "Holographic dance");
            if (HasRelic(Ability.Farsight, Ability.XV8)) Label("Костюм Фарсайта", "Farsight's battlesuit");
            if (HasRelic(Ability.Magnus, Ability.ForceStaff)) Label("Посох Магнуса", "Magnus' staff");
            if (HasRelic(Ability.Trazyn, Ability.ScarabRelic) || HasRelic(Ability.Trazyn, Ability.ChronometricCube)) Label("Экспонаты Тразина", "Trazyn's exhibits");
        }
        internal int CountFaction(int faction) { return factions[faction]; }
        internal static bool DefensiveEvolution(Ability id) { return id == Ability.TerminatorArmor || id == Ability.Chitin || id == Ability.Necrodermis; }
        internal int FactionCopies(int faction) { return factionCopies[faction]; }
        /// <summary>
        /// Specialist needs faction features off, synergy on, at least five distinct heroes of the
        /// faction and at least seven of its cards in total, duplicates included.
        /// </summary>
        bool Specialist(int faction) { return !CrusadeSettings.Has(CrusadeFeature.Factions) && Plugin.FactionSynergy && factions[faction] >= 5 && factionCopies[faction] >= 7; }
        internal bool Evolved(Ability id) { return evolved[(int)id]; }
        internal bool Linked(Ability id) { return linked[(int)id]; }
        void UpdateFormation()
        {
            if (!Mathf.Approximately(appliedMovement, FormationMove))
            {
                // Only the ratio of new to old is applied, so a move bonus going from 1.1 to 1.2
                // multiplies speed by 1.2/1.1 and stacks with other stat changes.
                Player.data.stats.movementSpeed *= FormationMove / appliedMovement;
                appliedMovement = FormationMove;
            }
            float jump = 1f + buildJump;
            if (appliedJump != jump)
            {
                Player.data.stats.jump *= jump / appliedJump; appliedJump = jump;
            }
            // buildHealth is the health this method added earlier, so subtracting it recovers the
            // base max, which is floored at 1.
            float baseMax = Mathf.Max(1f, Max - buildHealth);
            float bonus = Selected == Ability.DarkKing ? (DarkPhase - 1) * .27f : Selected == Ability.DarkAgeHumanity ? (TechnologyForm - 1) * .16f : 0f;
            // For example, with a base of 100, buildHp .2 and a Dark King bonus of .27, the extra
            // is 100 × (1.2 × 1.27 − 1) = 52.4.
            float extra = Mathf.Max(0f, baseMax * ((1f + buildHp) * (1f + bonus) - 1f));
            // Current health grows only by the increase in the extra, never past the new max, and
            // a falling extra heals nothing.
            if (!Mathf.Approximately(buildHealth, extra)) { Player.data.maxHealth = baseMax + extra; Player.data.health = Mathf.Min(Max, Player.data.health + Mathf.Max(0f, extra - buildHealth)); buildHealth = extra; }
            // The build heal is applied once per second.
            if (Now >= nextHeal) { nextHeal = Now + 1f; Heal(buildHeal); }
        }
        void ResetFormation()
        {
            // Undoes the formation changes in reverse, clamping current health to the restored
            // max, and clears the evolution flags so ReadBuild recomputes them.
            if (buildHealth > 0f && Player && Player.data) { Player.data.maxHealth = Mathf.Max(1f, Max - buildHealth); Player.data.health = Mathf.Min(Player.data.health, Max); }
            if (appliedMovement != 1f && Player && Player.data && Player.data.stats) Player.data.stats.movementSpeed /= appliedMovement;
            if (appliedJump != 1f && Player && Player.data && Player.data.stats) Player.data.stats.jump /= appliedJump;
            appliedJump = appliedMovement = 1f; buildHealth = nextHeal = 0f;
            Array.Clear(shownEvolution, 0, shownEvolution.Length);
            Array.Clear(evolved, 0, evolved.Length);
        }
        /// <summary>
        /// Returns the same rule object when no bonus applies; otherwise it returns a copy with
        /// cooldown and damage unchanged. For example, evolved, linked and specialist give a range
        /// × 1.22 and a duration × 1.42.
        /// </summary>
        HeroRule Improved(Ability id, HeroRule rule)
        {
            bool specialist = Specialist(Progression.Faction(id));
            float syntheticDuration = id == Ability.Dante && rule.Flight ? DevelopmentBonus(id) : 0f;
            float syntheticRange = id == Ability.Vulkan || id == Ability.Mephiston ? DevelopmentBonus(id) : 0f;
            if (!Evolved(id) && !Linked(id) && !specialist && syntheticDuration == 0f && syntheticRange == 0f) return rule;
            float factor = 1f + (Evolved(id) ? .12f : 0f) + (Linked(id) ? .1f : 0f);
            return new HeroRule { Power = rule.Power, Cooldown = rule.Cooldown, Damage = rule.Damage, Duration = rule.Duration * (factor + (specialist ? .2f : 0f)) * (1f + syntheticDuration), Range = rule.Range * factor + syntheticRange, NameRu = rule.NameRu, NameEn = rule.NameEn, DescRu = rule.DescRu, DescEn = rule.DescEn };
        }
        /// <summary>
        /// True for Cawl during Forge once its charge has been spent.
        /// </summary>
        internal bool ForgePolarity { get { HeroRule r; return active == Ability.Cawl && charges == 0 && Active(out r) && r.Power == Power.Forge; } }
        internal float FormationDamage { get { return 1f + buildDamage; } }
        internal float FormationRate { get { return 1f + buildRate; } }
        internal float FormationMove { get { return 1f + buildMove; } }
        /// <summary>
        /// The bonuses add: the crusade profile, .12 for evolved, .12 for linked, the faction's
        /// Second value at five distinct heroes, and .08 for specialist.
        /// </summary>
        internal float SpecialPower(Ability id) { return 1f + CrusadeProfile(id, false) + (Evolved(id) ? .12f : 0f) + (Linked(id) ? .12f : 0f) + ((!CrusadeSettings.Has(CrusadeFeature.Factions) && Plugin.FactionSynergy && factions[Progression.Faction(id)] >= 5) ? Progression.Factions[Progression.Faction(id)].Second : 0f) + (Specialist(Progression.Faction(id)) ? .08f : 0f); }
        internal void ReadBuild()
        {
            deck.Clear(); Array.Clear(factions, 0, factions.Length); Array.Clear(factionCopies, 0, factionCopies.Length); Array.Clear(linked, 0, linked.Length);
            if (!Player || Player.data == null) return;
            foreach (CardInfo card in Player.data.currentCards)
            {
                if (card && card.GetComponent<GrimdarkCard>() is GrimdarkCard owned)
                {
                    // factionCopies counts every card, while factions counts each distinct ability
                    // once, because deck.Add returns false for duplicates.
                    int faction = Progression.Faction(owned.Ability); factionCopies[faction]++;
                    if (deck.Add(owned.Ability)) factions[faction]++;
                }
            }
            var values = Progression.Bonuses(deck, factions); buildHp = values.Health; buildDamage = values.Damage; buildRate = values.Rate; buildMove = values.Movement; buildHeal = values.Heal; buildJump = values.Jump; ReadCrusadeFormation(); ReadCrusadeBonds(); activeRelics.Clear();
            foreach (Ability evolve in Progression.Evolves)
            {
                // An evolution needs its own card and at least four distinct heroes of its
                // faction.
                bool available = deck.Contains(evolve) && factions[Progression.Faction(evolve)] >= 4;
                if (available)
                {
                    // The evolution effect plays once while the evolution stays available, and
                    // again only after it has been lost and regained.
                    if (!shownEvolution[(int)evolve] && Acting) { shownEvolution[(int)evolve] = true; HeroVisuals.Emit(evolve, transform.position, (Vector2)transform.position + Vector2.right * 1.8f, 2, .48f); }
                }
                else shownEvolution[(int)evolve] = false;
                evolved[(int)evolve] = available;
            }
            // A pair links both heroes when both are in the deck.
            foreach (var pair in Progression.Pairs) if (deck.Contains(pair.A) && deck.Contains(pair.B)) linked[(int)pair.A] = linked[(int)pair.B] = true;
            ReadRelics();
        }
    }
}
