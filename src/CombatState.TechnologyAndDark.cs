/*
 * Runs two heroes' combat logic on a per-player component that other parts of the same class
 * share. The first is a tech hero, whose staged protocol, projectile impacts, homing and captures
 * all read and write shared node, mark and compute state that scales with TechnologyForm. The
 * second is the dark hero, who fills a worship meter and evolves through phases 1–3; evolution is
 * timed or forced by a lethal hit, and the owner broadcasts each new phase by RPC so other clients
 * can render it. Casting, the per-frame tick, the staged ultimate and incoming-damage shaping all
 * branch on the current phase and on timers measured against Now.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Object = UnityEngine.Object;
using HarmonyLib;
using UnboundLib;
using UnboundLib.GameModes;
using UnboundLib.Networking;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Photon.Pun;

namespace CyroTix
{
    public sealed partial class CombatState : MonoBehaviour
    {
        /// <summary>
        /// Advances the tech protocol one phase every 0.55 s while technologyProtocol is nonzero;
        /// the value read is the phase handled this tick, and it is then incremented for the next
        /// one.
        /// </summary>
        private void TickTechnologyProtocol(Vector2 here)
        {
            if (technologyProtocol == 0 || technologyProtocolAt > Now)
                return;
            var direction = Aim;
            var strike = AimPoint(here, 11f);
            // The post-increment means phase holds the current step while the field already points
            // at the next.
            int phase = technologyProtocol++;
            technologyProtocolAt = Now + 0.55f;
            if (phase == 1)
            {
                // Phase 1 deploys modules; form 1 starts nanites instead of placing nodes, and
                // other forms drop a node at the caster and another at the strike point 11 units
                // ahead.
                DeployTechnologyModules(here, direction, 5.6f, TechnologyForm == 3);
                if (TechnologyForm == 1)
                    StartNanites(here);
                else
                {
                    AddTechnologyNode(here);
                    AddTechnologyNode(strike);
                }
            }
            if (phase == 2)
            {
                Field(Ability.DarkAgeHumanity, (Power)(TechnologyForm == 3 ? 68 : 73), here, 3.2f, 11f, 0f, true);
                HeroVisuals.Emit(Ability.DarkAgeHumanity, TechnologyForm == 1 ? here : strike, strike + direction * 0.45f,
                    TechnologyProtocolVisual, 1.15f);
            }
            if (phase == 3)
            {
                // Phase 3 always fires a five-shot forward volley; forms 1 and 2 add two
                // three-shot flank volleys aimed back at the strike point, and form 2 also places
                // nodes where those flanks start.
                TechnologyVolley(here, direction, 5, 37f);
                if (TechnologyForm == 1)
                {
                    var side = Vector2.Perpendicular(direction) * 2.2f;
                    var left = ForwardPoint(here, side.normalized, side.magnitude);
                    var right = ForwardPoint(here, -side.normalized, side.magnitude);
                    TechnologyVolley(left, (strike - left).normalized, 3, 32f);
                    TechnologyVolley(right, (strike - right).normalized, 3, 32f);
                }
                else if (TechnologyForm == 2)
                {
                    var side = Vector2.Perpendicular(direction) * 2.75f;
                    var left = TravelPoint(here, side.normalized, side.magnitude);
                    var right = TravelPoint(here, -side.normalized, side.magnitude);
                    AddTechnologyNode(left);
                    AddTechnologyNode(right);
                    TechnologyVolley(left, (strike - left).normalized, 3, 41f);
                    TechnologyVolley(right, (strike - right).normalized, 3, 41f);
                }
            }
            if (phase == 4 && TechnologyForm > 1)
            {
                AddTechnologyNode(ForwardPoint(here, Quaternion.Euler(0f, 0f, -22f) * direction, 10f));
                AddTechnologyNode(ForwardPoint(here, Quaternion.Euler(0f, 0f, 22f) * direction, 10f));
                if (TechnologyForm == 3)
                {
                    foreach (TechRound round in trackedTechnologyRounds)
                        if (round) round.Recall();
                }
                else
                    foreach (Player player in Combat.Nearby(Player, strike, 7.5f).Take(6))
                    {
                        Combat.Pull(Player, player, strike, 11f);
                        CombatState state = player.GetComponent<CombatState>();
                        if (state != null && state.Afflicted(Affliction.GravityInstability))
                        {
                            Combat.Bonus(Player, player, 38f, Ability.DarkAgeHumanity);
                            BattleSystems.Inflict(Player, player, Ability.DarkAgeHumanity, Affliction.StructuralBreach, 1.4f);
                            HeroVisuals.Emit(Ability.DarkAgeHumanity, player.transform.position, strike, 39, 0.45f);
                        }
                    }
            }
            // Only form 3 reaches phase 5, where every stored node fires three shots at the
            // nearest target within 25 units, or along the aim if none is found.
            if (phase == 5 && TechnologyForm == 3)
                for (int index = 0; index < technologyNodes.Count; index++)
                {
                    Vector2 start = technologyNodes[index];
                    Player target = TechnologyTarget(start, 25f);
                    TechnologyVolley(start, target ? ((Vector2)target.transform.position - start).normalized : direction, 3, 42f);
                }
            // The final phase depends on form: 4 for form 1, 5 for form 2 and 6 for form 3, so
            // higher forms run longer sequences before the finisher.
            if (phase >= (TechnologyForm == 3 ? 6 : TechnologyForm == 2 ? 5 : 4))
            {
                if (TechnologyForm > 1)
                {
                    foreach (Player player in Combat.Nearby(Player, strike, 12f).Take(6))
                        Combat.Pull(Player, player, strike, 14f);
                    Burst(Ability.DarkAgeHumanity, strike, TechnologyForm == 3 ? 10f : 7f, 48f, 5f, false);
                    if (TechnologyForm == 2)
                    {
                        // Form 2 links each node to the strike point with a beam, skipping nodes
                        // closer than about 0.39 units (sqrMagnitude 0.15) and any node with a
                        // wall in between.
                        foreach (var node in technologyNodes)
                        {
                            var link = strike - node;
                            if (link.sqrMagnitude >= 0.15f && !Combat.FindWall(node, strike).collider)
                            {
                                Beam(Ability.DarkAgeHumanity, node, link.normalized, link.magnitude, 1.75f, 33f, 3f, Affliction.StructuralBreach, 1.1f);
                                HeroVisuals.Emit(Ability.DarkAgeHumanity, node, strike, 28, 0.53f);
                            }
                        }
                        // Zeroing the expiry ends the node set after it has been spent on the
                        // links.
                        technologyNodesUntil = 0f;
                    }
                }
                else
                    TechnologyVolley(here, direction, 6, 32f);
                // The finishing heal is a share of Max that grows with form: 0.35 at form 1, 0.43
                // at form 2, 0.51 at form 3.
                Heal(Max * (0.27f + 0.08f * TechnologyForm));
                HeroVisuals.Emit(Ability.DarkAgeHumanity, strike, strike + direction * (3f + TechnologyForm),
                    TechnologyProtocolVisual, 0.98f);
                // Resetting to zero stops the protocol until something sets it nonzero again.
                technologyProtocol = 0;
            }
        }
        /// <summary>
        /// Handles a tech projectile's impact at a point, with the player hit directly or null; it
        /// only acts while the tech hero is selected.
        /// </summary>
        internal void TechnologyImpact(Vector2 where, Vector2 velocity, Player direct)
        {
            if (Selected != Ability.DarkAgeHumanity)
                return;
            if (direct)
            {
                // When the mark table is full, it first removes entries whose player is destroyed
                // or whose mark has expired.
                if (technologyMarks.Count >= MaxFields)
                    foreach (var stale in technologyMarks.Where(mark => !mark.Key || mark.Value <= Now).Select(mark => mark.Key).ToArray())
                        technologyMarks.Remove(stale);
                // If the table is still full, only players already marked get refreshed; a new
                // player goes unmarked. Marks last 7 s.
                if (technologyMarks.Count < MaxFields || technologyMarks.ContainsKey(direct))
                    technologyMarks[direct] = Now + 7f;
                GainCompute(0.11f);
            }
            if (TechnologyForm == 1 && direct)
            {
                var motion = velocity.normalized;
                foreach (Player player in Combat.Nearby(Player, where, 12f).Where(p => p != direct))
                {
                    var span = (Vector2)player.transform.position - where;
                    // Form 1 pierces: other players within 12 units take bonus damage if they are
                    // ahead of the impact along its motion and less than 0.95 units to either side
                    // of that line.
                    if (Vector2.Dot(span, motion) > 0f && Mathf.Abs(Vector2.Dot(span, Vector2.Perpendicular(motion))) < 0.95f)
                        Combat.Bonus(Player, player, 15f, Ability.DarkAgeHumanity);
                }
            }
            if (TechnologyForm == 2)
                AddTechnologyNode(where - velocity.normalized * 0.45f);
            // Form 3 splits on a direct hit into two fragments at ±27° once compute reaches 0.4,
            // with the splits spaced at least 0.33 s apart.
            if (TechnologyForm == 3 && direct && compute >= 0.4f && Now >= technologySplitAt)
            {
                technologySplitAt = Now + 0.33f;
                var forward = velocity.normalized;
                // A zero velocity has no direction, so the current aim is used instead.
                if (forward == Vector2.zero) forward = Aim;
                for (int side = -1; side <= 1; side += 2)
                    HeroMissile.LaunchFragment(Player, Ability.DarkAgeHumanity, where,
                        Quaternion.Euler(0f, 0f, side * 27f) * forward, direct, 13f, true);
            }
            if (TechnologyForm == 3 && direct)
            {
                BattleSystems.Inflict(Player, direct, Ability.DarkAgeHumanity, Affliction.StructuralBreach, 2f);
                BattleSystems.Inflict(Player, direct, Ability.DarkAgeHumanity, Affliction.TemporalFault, 1.15f);
            }
        }
        /// <summary>
        /// Keeps at most 16 live rounds: destroyed entries are pruned first, and a round arriving
        /// when 16 are alive is not tracked.
        /// </summary>
        internal void RegisterTechnologyRound(TechRound round)
        {
            trackedTechnologyRounds.RemoveAll(candidate => !candidate);
            if (trackedTechnologyRounds.Count < 16)
                trackedTechnologyRounds.Add(round);
        }
        /// <summary>
        /// Steers a homing round toward the nearest target within 14 units, turning at most seconds
        /// × (1.3 + compute) radians toward it; form 1 homes only on targets that still carry an
        /// unexpired mark.
        /// </summary>
        internal Vector2 TechnologyGuidance(Vector2 origin, Vector2 axis, float seconds)
        {
            Player target = TechnologyTarget(origin, 14f);
            if (!target || (TechnologyForm == 1 && (!technologyMarks.TryGetValue(target, out float remaining) || remaining <= Now)))
                return axis;
            Vector2 aim = target.transform.position;
            // Form 3 aims ahead of a moving target by 0.14 of its motion.
            if (TechnologyForm == 3)
                aim += PlayerMotion(target.data.playerVel) * 0.14f;
            // A zero magnitude delta in RotateTowards changes only the direction, so the axis
            // keeps its length.
            return Vector3.RotateTowards(axis, (aim - origin).normalized, seconds * (1.3f + compute), 0f);
        }
        internal void TechnologyCapture(Vector2 at)
        {
            GainCompute(0.14f);
            // While the armor window is open, each capture adds 3.2% of Max to armor, capped at
            // 36% of Max.
            if (technologyArmorUntil > Now)
                technologyArmor = Mathf.Min(Max * 0.36f, technologyArmor + Max * 0.032f);
            HeroVisuals.Emit(Ability.DarkAgeHumanity, at, at + Aim * 0.75f, 39, 0.27f);
            if (TechnologyForm == 3)
                HeroMissile.LaunchFragment(Player, Ability.DarkAgeHumanity, at, Aim, null, 28f, true);
        }
        internal int PendingDecree { get { return ActiveHero == Ability.DarkKing && DarkPhase == 2 ? decreeCount : 0; } }
        internal float Worship { get { return worship; } }
        /// <summary>
        /// Two multipliers are combined: phase adds 10% per step and full worship adds 10%; phase 3
        /// with full worship gives 1.2 × 1.1 = 1.32.
        /// </summary>
        internal float DarkProjectilePower { get { return (1f + (DarkPhase - 1) * 0.1f) * (1f + worship * 0.1f); } }
        /// <summary>
        /// The owning client uses its own phase, and every other client uses the phase received
        /// through ShowDarkPhase.
        /// </summary>
        internal int DarkVisualPhase { get { return Combat.Owns(Player) ? DarkPhase : remoteDarkPhase; } }
        internal float DarkEvolution { get { return EvolutionRemaining(DarkPhase, darkElapsed); } }
        /// <summary>
        /// Maps form 2 and form 1 to their own names; any other value, including 3, gets the third
        /// name.
        /// </summary>
        internal static string DarkFormName(int form) { return form == 2 ? "Рождение Пятого Бога" : form == 1 ? "Последний Император" : "Абсолютное разрушение"; }
        /// <summary>
        /// Returns the dark hero to phase 1 with no worship, no evolution progress and all
        /// cooldowns cleared.
        /// </summary>
        internal void ResetDarkMatch()
        {
            DarkPhase = remoteDarkPhase = 1;
            worship = darkElapsed = 0f;
            Array.Clear(darkReady, 0, darkReady.Length);
            ResetDarkPoint();
        }
        /// <summary>
        /// Evolution only happens below phase 3, once the timer computed from phase and elapsed
        /// time runs out.
        /// </summary>
        private void EvolveDark()
        {
            if (DarkPhase < 3 && DarkEvolution <= 0f)
                EnterDarkForm();
        }
        /// <summary>
        /// Advances the dark hero one phase. It first clears every dark field, queued sequence and
        /// owned arc field from the old form, then locks casting for 1.25 s (CastDark checks
        /// darkFormLock).
        /// </summary>
        private void EnterDarkForm()
        {
            ResetDarkPoint();
            fields.RemoveAll(field => field.Ability == Ability.DarkKing);
            sequences.RemoveAll(sequence => sequence.Ability == Ability.DarkKing);
            if (fieldId == Ability.DarkKing)
            {
                arcFields.Remove(this);
                fieldId = Ability.Count;
                fieldUntil = 0f;
            }
            DarkPhase++;
            darkElapsed = 0f;
            darkFormLock = Now + 1.25f;
            // Only the new phase is sent; receivers take the larger of it and the phase they
            // already have.
            if (Plugin.Online)
                NetworkingManager.RPC_Others(typeof(CombatState), nameof(ShowDarkPhase),
                    Plugin.Point, Player.data.view.ViewID, DarkPhase);
            HeroVisuals.Attach(Ability.DarkKing, Player, 19, 1.25f);
        }
        [UnboundRPC]
        private static void ShowDarkPhase(int point, int view, int phase)
        {
            // Messages for another point, or with a phase outside 2–3, are ignored.
            if (Plugin.Point != point || phase < 2 || phase > 3) return;
            Player player = Combat.Find(view);
            CombatState state = player ? player.GetComponent<CombatState>() : null;
            // Taking the maximum keeps a late or repeated message from lowering a phase that is
            // already shown, and the owner's state is never overwritten.
            if (state && !Combat.Owns(player) && state.Has(Ability.DarkKing))
                state.remoteDarkPhase = Mathf.Max(state.remoteDarkPhase, phase);
        }
        /// <summary>
        /// Zeroes every per-form timer, counter and target so nothing from a previous form or point
        /// carries over.
        /// </summary>
        private void ResetDarkPoint()
        {
            darkBeamEnd = darkBeamTick = darkWardUntil = darkRegen = darkImpactReady = 0f;
            darkShiftUntil = darkPassiveAt = darkFormLock = darkMarkUntil = decreeEnd = 0f;
            decreeCount = darkShifts = 0;
            darkMarked = null;
            darkUltimateStart = darkCrownEnd = darkBarrierReady = 0f;
            darkUltimateStage = 0;
        }
        internal static string DarkActionName(AbilityAction action, int form = 1)
        {
            // The Ultimate label is blank whenever ultimates are disabled, whatever the form.
            if (action == AbilityAction.Ultimate && !DivineDraft.Ultimates) return "";
            if (form == 2) switch (action)
                {
                    case AbilityAction.Primary: return "Власть над реальностью";
                    case AbilityAction.Secondary: return "Кузница реальности";
                    case AbilityAction.Special: return "Пожиратель материи";
                    case AbilityAction.Absolute: return "Шаг за пределы бытия";
                    case AbilityAction.Ultimate: return "Падение законов мироздания";
                }
            if (form == 3) switch (action)
                {
                    case AbilityAction.Primary: return "Приказ существованию";
                    case AbilityAction.Secondary: return "Оружие конца времён";
                    case AbilityAction.Special: return "Воля абсолютного бога";
                    case AbilityAction.Absolute: return "Вне времени и пространства";
                    case AbilityAction.Ultimate: return "Абсолютный конец";
                }
            // Form 1, and any form other than 2 or 3, falls through to these base names; an action
            // with no match returns an empty string.
            switch (action)
            {
                case AbilityAction.Primary: return "Падший Астрономикон";
                case AbilityAction.Secondary: return "Меч Последнего Императора";
                case AbilityAction.Special: return "Корона Человечества";
                case AbilityAction.Absolute: return "Психическое перемещение";
                case AbilityAction.Ultimate: return "Последняя жертва";
            }
            return "";
        }
        internal void FeedWorship(float amount)
        {
            // Gain is scaled up 30% per phase above 1 (×1, ×1.3, ×1.6), clamped to 0–1, and
            // refused while the ultimate is running.
            if (Acting && Selected == Ability.DarkKing && darkUltimateStage == 0)
                worship = Mathf.Clamp01(worship + amount * (1f + (DarkPhase - 1) * 0.3f) * PowerProfiles.ResourceGain);
        }
        /// <summary>
        /// Returns the seconds left on an action's cooldown, except that active states make some
        /// actions free: a pending phase-2 decree, queued shift repeats, a phase-2 purge field that
        /// has captures, or a crown still up.
        /// </summary>
        private float DarkRemaining(AbilityAction action)
        {
            if (action == AbilityAction.Primary && DarkPhase == 2 && decreeCount > 0) return 0f;
            if (action == AbilityAction.Absolute && DarkRepeatCount > 0) return 0f;
            if (DarkPhase == 2 && action == AbilityAction.Secondary && fieldId == Ability.DarkKing && fieldPower == Power.GodPurge && fieldUntil > Now && captures > 0) return 0f;
            if (action == AbilityAction.Special && darkCrownEnd > Now) return 0f;
            return Mathf.Max(0f, darkReady[(int)action] - Now);
        }
        private void CastDark(AbilityAction action)
        {
            // Casting is blocked on cooldown, during the ultimate and during the lock after a form
            // change.
            if (DarkRemaining(action) > 0f || darkUltimateStage > 0 || darkFormLock > Now) return;
            if (action == AbilityAction.Absolute)
            {
                CastDarkShift();
                return;
            }
            // Phases 2 and 3 send everything except the ultimate to the ascended handlers, so the
            // cases below are the phase-1 kit plus the ultimate.
            if (DarkPhase > 1 && action != AbilityAction.Ultimate)
            {
                CastAscendedDark(action);
                return;
            }
            Vector2 origin = (Vector2)transform.position, aim = Aim;
            float cooldown;
            switch (action)
            {
                case AbilityAction.Primary:
                    // The beam itself is driven by TickDark, which fires it every 0.3 s until
                    // darkBeamEnd.
                    darkBeamEnd = Now + 3.2f;
                    darkBeamTick = Now;
                    Field(Ability.DarkKing, Power.GodPurge, origin, 3.2f, 4.5f, 0f, true);
                    cooldown = 10f;
                    break;
                case AbilityAction.Secondary:
                    for (int index = 0; index < 3; index++)
                    {
                        // Three shots fan out at −16°, 0° and +16°, staggered at 0.12, 0.36 and
                        // 0.60 s, with damage 39, 43 and 47.
                        Vector2 axis = Quaternion.Euler(0f, 0f, (index - 1) * 16f) * aim;
                        Schedule(Ability.DarkKing, 0.12f + index * 0.24f, origin, axis, 12f, 39f + index * 4f, true);
                        HeroVisuals.Emit(Ability.DarkKing, origin, ForwardPoint(origin, axis, 12f), 16, 0.45f + index * 0.19f);
                    }
                    cooldown = 8f;
                    break;
                case AbilityAction.Special:
                    // A second press while the crown is up spends it on an 18-unit beam and ends
                    // both the crown and its field early.
                    if (darkCrownEnd > Now)
                    {
                        Beam(Ability.DarkKing, origin, aim, 18f, 2.6f, 48f, 12f);
                        darkCrownEnd = 0f;
                        fieldUntil = 0f;
                    }
                    else
                    {
                        darkCrownEnd = Now + 3.3f;
                        Field(Ability.DarkKing, Power.GodPurge, origin, 3.3f, 6.2f, 0f, true);
                        HeroVisuals.Attach(Ability.DarkKing, Player, 20, 3.3f);
                    }
                    cooldown = 8f;
                    break;
                case AbilityAction.Ultimate:
                    // The ultimate needs a full worship bar; the spentGod flag stays set after a
                    // cast and refuses further casts while it is true.
                    if (!DivineDraft.Ultimates || worship < 0.999f || spentGod[200]) return;
                    worship = 0f;
                    spentGod[200] = true;
                    // Stage 1 fires 0.45 s after the cast, at a point 9.5 units along the aim,
                    // under a 2.8 s damage ward.
                    darkUltimateStart = Now + 0.45f;
                    darkUltimateAnchor = AimPoint(origin, 9.5f);
                    darkUltimateStage = 1;
                    darkWardUntil = Now + 2.8f;
                    HeroVisuals.Attach(Ability.DarkKing, Player, 23, 2.8f);
                    HeroVisuals.Emit(Ability.DarkKing, darkUltimateAnchor, darkUltimateAnchor + aim * (2f + DarkPhase),
                        DarkPhase == 1 ? 24 : DarkPhase == 2 ? 22 : 23, 0.95f);
                    // The ultimate returns here without setting a cooldown or feeding worship.
                    return;
                default: return;
            }
            // Phase 3 shortens cooldowns by 22% after the profile scaling; each finished cast also
            // feeds 5% worship.
            darkReady[(int)action] = Now + PowerProfiles.Cooldown(cooldown) * (DarkPhase == 3 ? 0.78f : 1f);
            FeedWorship(0.05f);
        }
        private void TickDark()
        {
            if (!Has(Ability.DarkKing)) return;
            // Switching away from the dark hero cancels its decree, beam, crown, ultimate and
            // ward, but keeps phase, worship and evolution progress.
            if (Selected != Ability.DarkKing)
            {
                decreeCount = 0;
                darkBeamEnd = darkCrownEnd = 0f;
                darkUltimateStage = 0;
                darkWardUntil = 0f;
                return;
            }
            if (DarkPhase < 3 && AbilityControls.AcceptsInput(false))
                darkElapsed = Mathf.Min(DarkPhase == 1 ? 30f : 60f, darkElapsed + Time.deltaTime);
            if (decreeCount > 0 && Now >= decreeEnd) ReleaseDecree();
            // Passive gain is one bar per 9 s before the phase and resource multipliers.
            FeedWorship(Time.deltaTime / 9f);
            // Every 0.9 s in phases 2 and 3, a small time field is placed when none is active;
            // phase 3 also keeps a short ward up while enemies are within 6 units.
            if (DarkPhase > 1 && Now >= darkPassiveAt)
            {
                darkPassiveAt = Now + 0.9f;
                if (fieldUntil <= Now)
                    Field(Ability.DarkKing, Power.GodTime, transform.position, 0.82f, DarkPhase == 2 ? 4.5f : 6f);
                if (DarkPhase == 3 && Combat.Nearby(Player, transform.position, 6f).Count > 0)
                    darkWardUntil = Mathf.Max(darkWardUntil, Now + 0.22f);
            }
            // Healing is batched into chunks of 0.3 s or more. The rate is Max × (0.031 + 0.007 ×
            // phase) per second, so 3.8% per second in phase 1.
            darkRegen += Time.deltaTime;
            if (darkRegen >= .3f)
            {
                Heal(Max * (0.031f + DarkPhase * 0.007f) * darkRegen);
                darkRegen = 0f;
            }
            Vector2 here = transform.position;
            if (darkBeamEnd > 0 && Now >= darkBeamTick)
            {
                // Regular ticks deal 25 damage; the first tick at or after darkBeamEnd is a wider
                // 48-damage beam plus a burst 6 units ahead, and then the beam stops.
                bool burst = Now >= darkBeamEnd;
                Beam(Ability.DarkKing, here, Aim, 19.5f, burst ? 3.4f : 1.8f, burst ? 48 : 25, 9f);
                if (burst)
                {
                    Burst(Ability.DarkKing, ForwardPoint(here, Aim, 6f), 6.8f, 48f, 12f, false);
                    darkBeamEnd = 0;
                }
                darkBeamTick = Now + 0.3f;
            }
            TickDarkUltimate(here);
        }
        private void TickDarkUltimate(Vector2 here)
        {
            // Stage n fires at darkUltimateStart + (n − 1) × 0.61 s; each call handles at most one
            // stage and then advances the counter.
            if (darkUltimateStage == 0 || Now - darkUltimateStart < (darkUltimateStage - 1) * 0.61f) return;
            int stage = darkUltimateStage++;
            Vector2 aim = Aim, anchor = darkUltimateAnchor;
            int total;
            // Phase 1 drops a beam from above the anchor on stages 1–4, with the drop height
            // growing by one unit per stage, and moves the anchor 45% toward the current aim point
            // each time; stage 5 ends with a burst and a forward beam.
            if (DarkPhase == 1)
            {
                total = 5;
                if (stage == 1) Field(Ability.DarkKing, Power.GodPurge, here, 2.3f, 9f, 0f, true);
                if (stage < total)
                {
                    Vector2 point = ForwardPoint(anchor, Vector2.up, 7f + stage);
                    Beam(Ability.DarkKing, point, Vector2.down, Vector2.Distance(point, anchor) + 2.4f, 2.8f, 43f, 8f);
                    HeroVisuals.Emit(Ability.DarkKing, point, anchor, stage == 1 ? 23 : 24, 0.58f);
                    anchor = Vector2.Lerp(anchor, AimPoint(here, 8.5f), 0.45f);
                    darkUltimateAnchor = anchor;
                }
                else
                {
                    Burst(Ability.DarkKing, anchor, 11f, 48f, 12f, false);
                    Beam(Ability.DarkKing, here, aim, 19f, 3f, 46f, 10f);
                }
            }
            else if (DarkPhase == 2)
            {
                total = 5;
                if (stage == 1) OpenPortals(Ability.DarkKing, here, anchor, 3.2f);
                // Phase 2 places a gravity field on stages 2 and 3, with three fragments
                // converging on it from opposite sides on each of those stages.
                if (stage == 2 || stage == 3)
                {
                    Field(Ability.DarkKing, Power.GodGravity, anchor, 1.15f, 11f, 25f, true);
                    Vector2 side = Vector2.Perpendicular(aim) * (stage == 2 ? 1f : -1f);
                    for (int index = 0; index < 3; index++)
                    {
                        Vector2 start = ForwardPoint(anchor, side, 5f + index);
                        HeroMissile.LaunchFragment(Player, Ability.DarkKing, start, (anchor - start).normalized, null, 33f, true);
                    }
                }
                foreach (Player player in Combat.Nearby(Player, anchor, 13f).Take(6))
                    Combat.Pull(Player, player, anchor, 13f);
                // Every phase-2 stage pulls nearby players and bursts with a radius of 9.5 +
                // stage; only the last stage hits for 48, and it adds a beam pointing away from
                // the caster.
                Burst(Ability.DarkKing, anchor, 9.5f + stage, stage == total ? 48f : 34f, stage == total ? 13 : 1, false);
                if (stage == total) Beam(Ability.DarkKing, anchor, (anchor - here).normalized, 17f, 3.8f, 48f, 12f);
                HeroVisuals.Emit(Ability.DarkKing, anchor, anchor + Vector2.up * 2.5f, 22, 0.58f);
            }
            else
            {
                total = 6;
                if (stage == 1) Field(Ability.DarkKing, Power.GodTime, here, 3f, 14f, 0f, true);
                // Phase 3 sweeps a beam 13° per stage around the aim, from −26° at stage 1 to +39°
                // at stage 6.
                Vector2 beam = Quaternion.Euler(0f, 0f, (stage - 3) * 13f) * aim;
                if (stage == 2 || stage == 4)
                {
                    OpenPortals(Ability.DarkKing, here, anchor, 1.3f);
                    for (int index = -1; index <= 1; index++)
                        HeroMissile.LaunchFragment(Player, Ability.DarkKing, here,
                            Quaternion.Euler(0f, 0f, index * 22f) * aim, null, 30f, true);
                }
                Burst(Ability.DarkKing, here, 13f + stage, 34f, 11f, false);
                Beam(Ability.DarkKing, here, beam, 22f, 3.85f, 33f, 9f);
                if (stage == total) Burst(Ability.DarkKing, anchor, 15f, 48f, 14f, false);
                HeroVisuals.Emit(Ability.DarkKing, here, ForwardPoint(here, beam, 22f), stage == total ? 26 : 19 + stage, 0.6f);
            }
            // Finishing any form's sequence heals 60% of Max and clears the stage so casting
            // resumes.
            if (stage >= total)
            {
                Heal(Max * 0.6f);
                HeroVisuals.Emit(Ability.DarkKing, anchor, anchor + aim, 26, 1.1f);
                darkUltimateStage = 0;
            }
        }
        /// <summary>
        /// Shapes incoming damage for the selected dark hero and returns what is actually applied.
        /// </summary>
        private Vector2 DarkIncoming(Vector2 damage, bool lethal)
        {
            if (Selected != Ability.DarkKing || !Has(Ability.DarkKing)) return damage;
            // Each hit feeds worship in proportion to its share of Max, capped at 0.1.
            FeedWorship(Mathf.Min(0.1f, damage.magnitude / Mathf.Max(1, Max)));
            // Reduction is 60% under the ward, and otherwise 30%, 34% or 38% for phases 1–3.
            // Example: Max 100, a 50 hit in phase 1 becomes 35, and a ready barrier then takes 15
            // off, leaving 20.
            damage *= Now < darkWardUntil ? 0.4f : 0.74f - DarkPhase * 0.04f;
            if (Now >= darkBarrierReady)
            {
                darkBarrierReady = Now + 4.6f;
                // The barrier absorbs a flat 15% of Max once every 4.6 s without reversing the
                // damage direction; it clamps at zero.
                damage = damage.normalized * Mathf.Max(0, damage.magnitude - Max * 0.15f);
            }
            // A lethal hit below phase 3 is cancelled and forces the next form, which restores
            // health to 75% (entering phase 2) or 90% (entering phase 3) with a 1.3 s ward.
            if (lethal && damage.magnitude >= Player.data.health && DarkPhase < 3)
            {
                EnterDarkForm();
                UpdateFormation();
                Player.data.health = Max * (DarkPhase == 2 ? 0.75f : 0.9f);
                darkWardUntil = Now + 1.3f;
                HeroVisuals.Attach(Ability.DarkKing, Player, 19, 2f);
                return Vector2.zero;
            }
            return damage;
        }
        /// <summary>
        /// Adds one shot to a decree already in progress, up to 9 shots spaced at least 0.15 s
        /// apart, and only on the owner's phase-2 dark hero.
        /// </summary>
        internal void RecordDecreeShot()
        {
            if (decreeCount == 0 || decreeCount >= 9 || Now >= decreeEnd || Now < decreeNext || !Acting || Selected != Ability.DarkKing || DarkPhase != 2 || !Combat.Owns(Player)) return;
            decreeNext = Now + 0.15f;
            decreeCount++;
        }
        private void ReleaseDecree()
        {
            // The count is copied and cleared before launching, so TickDark's release check cannot
            // fire the same decree twice.
            int minors = decreeCount;
            decreeCount = 0;
            Vector2 origin = transform.position, aim = Aim, side = Vector2.Perpendicular(aim), target = origin + aim * 9f;
            for (int index = 0; index < minors; index++)
            {
                // Shots are centred on the aim line, 0.56 units apart; three shots start at
                // offsets −0.56, 0 and +0.56.
                float offset = (index - (minors - 1) * 0.5f) * 0.56f;
                Vector2 start = ForwardPoint(origin, side * Mathf.Sign(offset), Mathf.Abs(offset));
                // A start point behind a wall falls back to the origin, and a shot whose first 0.4
                // units are still blocked is skipped.
                if (Combat.FindWall(origin, start).collider || Combat.FindWall(start, start + (target - start).normalized * 0.4f).collider) start = origin;
                if (!Combat.FindWall(start, start + (target - start).normalized * 0.4f).collider)
                    HeroMissile.LaunchFragment(Player, Ability.DarkKing, start, target - start, null, 20f, false);
            }
        }
    }
}
