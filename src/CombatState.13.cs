/*
 * Holds one player's hero-ability combat state and runs it. It reads the player's hero cards into
 * a build of faction counts, evolutions, linked pairs and relics, and applies the capped bonuses
 * to movement, jump, max health and regeneration. A block press is routed to ally commands, an
 * ultimate, a repeat action of the running mode, cycling the selected hero, or casting that hero's
 * power. Each frame Update ticks timed modes, zone fields, scheduled strikes, summons and ultimate
 * pulses. Damage, movement and shot hooks read the active mode. All state belongs to one
 * Plugin.Point, and when that value changes the next entry point calls ResetState. Portals and the
 * shared hero choice reach other clients by RPC.
 */
#pragma warning disable CS0628
using System;
using System.Collections.Generic;
using System.Linq;
using Photon.Pun;
using UnboundLib;
using UnboundLib.Networking;
using UnityEngine;

namespace CyroTix
{
    public sealed partial class CombatState : MonoBehaviour
    {
        /// <summary>
        /// Caps both the zone list and the scheduled-strike list. Zone drops the oldest field when
        /// it is full, and Schedule ignores new entries. Barrier also uses it as its pulse count.
        /// </summary>
        private const int MaxFields = 12;
        /// <summary>
        /// Holds the Time.time at which each ability may be cast again, indexed by the numeric
        /// Ability value. All the 150-slot arrays here are indexed this way.
        /// </summary>
        private readonly float[] ready = new float[150];
        /// <summary>
        /// Holds the time at which each summoning hero may muster allies again. Unlike ready, it is
        /// cleared only when a new point starts.
        /// </summary>
        private readonly float[] musterReady = new float[150];
        /// <summary>
        /// Holds one slot per Affliction value, indexed by its number. A status counts as active
        /// while its Until is later than Now.
        /// </summary>
        private readonly TimedStatus[] statuses = new TimedStatus[7];
        /// <summary>
        /// Holds each hero card's Ability once, whatever the number of copies.
        /// </summary>
        private readonly HashSet<Ability> deck = new HashSet<Ability>();
        /// <summary>
        /// Counts the distinct heroes held in each faction. This count drives the formation,
        /// evolution and specialist thresholds.
        /// </summary>
        private readonly int[] factions = new int[Progression.Factions.Length];
        /// <summary>
        /// Counts every card of each faction, duplicates included. Only Specialist reads it.
        /// </summary>
        private readonly int[] factionCopies = new int[Progression.Factions.Length];
        /// <summary>
        /// Set per evolution by ReadBuild and cleared by ResetFormation.
        /// </summary>
        private readonly bool[] evolved = new bool[150];
        /// <summary>
        /// Set for both members of each Progression pair held together. It is cleared at the start
        /// of every ReadBuild.
        /// </summary>
        private readonly bool[] linked = new bool[150];
        /// <summary>
        /// Records that the unlock effect for an evolution has already been emitted, so it plays
        /// once for each unlock and not on every 0.25 s build read.
        /// </summary>
        private readonly bool[] shownEvolution = new bool[150];
        private readonly List<string> activeRelics = new List<string>();
        /// <summary>
        /// Holds the selectable heroes, distinct and sorted, with at most Plugin.HeroLimit entries.
        /// slot indexes into it modulo its count.
        /// </summary>
        private readonly List<Ability> choices = new List<Ability>();
        /// <summary>
        /// Holds samples of time, position and health taken every 0.25 s, at most 16 of them, so it
        /// spans about four seconds. Rewind searches it.
        /// </summary>
        private readonly Queue<(float Time, Vector2 Position, float Health)> history = new Queue<(float Time, Vector2 Position, float Health)>();
        private readonly List<HeroField> fields = new List<HeroField>();
        private readonly List<EternalActor> summons = new List<EternalActor>();
        /// <summary>
        /// Each tuple is (fire time, ability, origin, aim, radius or range, damage, beam instead of
        /// burst). TickEternal fires and removes them.
        /// </summary>
        private readonly List<(float, Ability, Vector2, Vector2, float, float, bool)> sequences = new List<(float, Ability, Vector2, Vector2, float, float, bool)>();
        private AllyOrder allyOrder;
        /// <summary>
        /// Ability.Count serves as the "none" value for all three fields.
        /// </summary>
        private Ability ultimateId = Ability.Count, active = Ability.Count, sharedChoice = Ability.Count;
        private float ultimateCharge, ultimateOpened, nextUltimatePulse;
        private Vector2 ultimateCenter;
        private int ultimatePulses;
        /// <summary>
        /// buildHealth is the absolute max-health bonus currently added to the player. The other
        /// build fields are fractions, except buildHeal, which is health per second.
        /// </summary>
        private float buildHealth, nextHeal, buildHp, buildDamage, buildRate, buildMove, buildHeal, buildJump;
        /// <summary>
        /// These hold the multipliers already folded into the player's stats. Changes are applied
        /// as ratios and undone by division.
        /// </summary>
        private float appliedMovement = 1, appliedJump = 1, movementFactor = 1, sizeFactor = 1;
        /// <summary>
        /// point is the Plugin.Point this state was reset for. A mismatch triggers ResetState.
        /// charges is a per-mode counter whose meaning depends on the active power.
        /// </summary>
        private int point = -1, slot, charges, scrapShots;
        private HeroRule activeRule;
        /// <summary>
        /// ends is when the active mode expires. The freeze window runs from freezeStart to frozen.
        /// ward is an absorb pool in health points. saveHealth is health at cast time, used by
        /// Fate.
        /// </summary>
        private float ends, frozen, freezeStart, slowed, ward, nextTick, saveHealth, sampleAt, buildSampleAt;
        /// <summary>
        /// revivedThisPoint and eternalSurvived limit the revive effects to once per point. They
        /// are cleared only by a cooldown-resetting ResetState.
        /// </summary>
        private bool locked, revivedThisPoint, eternalSurvived;
        private Vector2 anchor, direction, frozenAt, portalA, portalB;
        private float portalUntil, repeatShotAt;

        /// <summary>
        /// Attack and Hold have their own labels. Every other order value shows the escort text.
        /// </summary>
        internal string AllyOrderLabel => allyOrder == AllyOrder.Attack ? Localization.Text("Атака", "Attack") :
            allyOrder == AllyOrder.Hold ? Localization.Text("Оборона", "Hold") : Localization.Text("Сопровождение", "Escort");

        /// <summary>
        /// Only these five heroes summon allies. Every other muster path checks this first.
        /// </summary>
        internal static bool CanSummon(Ability id) => id is Ability.Yarrick or Ability.Swarmlord or Ability.Trazyn or Ability.Shadowsun or Ability.Cawl;

        internal static string AllyAbilityName(Ability id) => id switch
        {
            Ability.Yarrick => Localization.Text("Защитники Империума", "Defenders of the Imperium"),
            Ability.Swarmlord => Localization.Text("Воля Разума Улья", "Will of the Hive Mind"),
            Ability.Trazyn => Localization.Text("Галерея Солемнаса", "Solemnace Gallery"),
            Ability.Shadowsun => Localization.Text("Эскадрилья дронов", "Drone Squadron"),
            Ability.Cawl => Localization.Text("Робот «Кастелан»", "Kastelan Robot"),
            _ => ""
        };

        /// <summary>
        /// Cawl has a 35 s cooldown, Trazyn and Shadowsun 30 s. Any other id, Yarrick and Swarmlord
        /// included, gets 25 s.
        /// </summary>
        internal static float AllyCooldown(Ability id) => id == Ability.Cawl ? 35 : id is Ability.Trazyn or Ability.Shadowsun ? 30 : 25;

        /// <summary>
        /// Returns 0 once the cooldown has passed, never a negative value.
        /// </summary>
        internal float AllyRemaining(Ability id) => Mathf.Max(0, musterReady[(int)id] - Now);

        /// <summary>
        /// Returns an empty string for heroes that cannot summon, so callers can append it
        /// unconditionally.
        /// </summary>
        internal static string AllyDescription(Ability id) => !CanSummon(id) ? "" :
            " " + Localization.Text("Прыжок + блок: ", "Jump + block: ") + AllyAbilityName(id) + Localization.Text(". Откат ", ". Cooldown ") + AllyCooldown(id) + Localization.Text(" с.", " s.");

        /// <summary>
        /// Handles block while jump is held. Tilting past 0.65 toward the configured direction
        /// cycles the ally order. A neutral stick musters the selected hero's allies. A true result
        /// consumes the press even when TryMuster refuses, while false lets BlockPressed go on to
        /// its other actions.
        /// </summary>
        private bool ReadAllyCommand()
        {
            GeneralInput input = Player.data.input;
            if (!input || !input.jumpIsPressed) return false;
            float vertical = input.direction.y;
            // Plugin.AllyOrderUp picks whether pushing up or pushing down cycles the order. The
            // opposite direction falls through to the check below.
            if (Plugin.AllyOrderUp ? vertical > .65f : vertical < -.65f)
            {
                // With no allies alive there is nothing to command, so the press is left for the
                // later handlers.
                if (BattleAlly.Count(Player) == 0) return false;
                // Steps through the three order values by their numeric order, wrapping from the
                // last to the first.
                allyOrder = (AllyOrder)(((int)allyOrder + 1) % 3);
                BattleAlly.Issue(Player, allyOrder);
                return true;
            }
            // A strong tilt the other way is not an ally command. Returning false lets a jump+up
            // or jump+down press reach the ultimate or slot-cycling code.
            if (Mathf.Abs(vertical) > .65f) return false;
            Ability key = Selected;
            if (!CanSummon(key)) return false;
            TryMuster(key);
            return true;
        }

        /// <summary>
        /// Refuses while not acting, while frozen, without the card, while on cooldown, or while
        /// this hero's allies are still alive, so each hero has at most one group at a time.
        /// </summary>
        internal bool TryMuster(Ability id)
        {
            if (!Acting || Frozen || !CanSummon(id) || !Has(id) || Now < musterReady[(int)id] || BattleAlly.Count(Player, id) > 0) return false;
            // Swarmlord summons 3 allies, Yarrick and Shadowsun 2, and the others 1.
            int count = id == Ability.Swarmlord ? 3 : id is Ability.Yarrick or Ability.Shadowsun ? 2 : 1;
            // Caps live allies at four per player. For example, with Yarrick's two still alive,
            // Swarmlord's three would make five and are refused.
            if (BattleAlly.Count(Player) + count > 4) return false;
            // Yarrick and Swarmlord allies live 15 s, the others 20 s.
            float life = id is Ability.Yarrick or Ability.Swarmlord ? 15 : 20;
            // Random.Range with int bounds excludes the upper bound. Yarrick gets kind 0 or 1, and
            // Trazyn gets kinds 3 to 6.
            AllyKind kind = id switch
            {
                Ability.Yarrick => (AllyKind)UnityEngine.Random.Range(0, 2),
                Ability.Swarmlord => AllyKind.Gaunt,
                Ability.Trazyn => (AllyKind)UnityEngine.Random.Range(3, 7),
                Ability.Shadowsun => AllyKind.GunDrone,
                _ => AllyKind.Kastelan
            };
            for (int i = 0; i < count; i++)
                BattleAlly.Create(Player, id, id == Ability.Shadowsun && i == 1 ? AllyKind.ShieldDrone : kind, i, life, allyOrder);
            // The cooldown starts only after a successful muster.
            musterReady[(int)id] = Now + AllyCooldown(id);
            if (id == Ability.Trazyn) HeroVisuals.Emit(id, transform.position, (Vector2)transform.position + Vector2.right * 2.2f, 6, .8f);
            return true;
        }

        /// <summary>
        /// Always removes the player's allies. Only a new point, signalled by resetCooldowns, also
        /// clears muster cooldowns and returns the order to Escort.
        /// </summary>
        private void ResetAllies(bool newPoint)
        {
            if (Player) BattleAlly.Clear(Player);
            if (!newPoint) return;
            Array.Clear(musterReady, 0, musterReady.Length);
            allyOrder = AllyOrder.Escort;
        }

        internal float UltimateCharge => ultimateCharge;
        /// <summary>
        /// An affliction counts as active while its stored expiry is in the future. ResetExpansion
        /// zeroes every expiry.
        /// </summary>
        private bool Afflicted(Affliction status) => statuses[(int)status].Until > Now;
        /// <summary>
        /// A Shock affliction multiplies this rate by 1.28, Warp scales damage to 0.78, and Decay
        /// scales healing to 0.55. Each otherwise stays at 1.
        /// </summary>
        internal float ShockRate => Afflicted(Affliction.Shock) ? 1.28f : 1;
        internal float WarpDamage => Afflicted(Affliction.Warp) ? .78f : 1;
        internal float HealingFactor => Afflicted(Affliction.Decay) ? .55f : 1;

        /// <summary>
        /// Yields the Affliction indices whose timers are still running, in enum order. It is lazy,
        /// so it reads Now when enumerated.
        /// </summary>
        internal IEnumerable<int> StatusIds()
        {
            for (int i = 0; i < statuses.Length; i++)
                if (statuses[i].Until > Now) yield return i;
        }

        /// <summary>
        /// Merges a new affliction into its slot. Equal or stronger damage, or an expired slot,
        /// takes over source, ability and damage. A running tick schedule is kept, and expiry is
        /// only ever extended. Example: a Burn running until Now+2 that receives a weaker 1 s Burn
        /// keeps its source and still ends at Now+2.
        /// </summary>
        internal void AddAffliction(Player source, Ability id, Affliction status, float duration, float damage)
        {
            // Clears leftover state from a previous point before recording the new status.
            if (point != Plugin.Point) ResetState();
            ref TimedStatus entry = ref statuses[(int)status];
            // Burn ticks every 0.33 s and all other afflictions every 0.55 s. The first tick is
            // scheduled one interval after a fresh application.
            float interval = status == Affliction.Burn ? .33f : .55f;
            bool running = entry.Until > Now;
            if (!running || damage >= entry.Damage) { entry.Source = source; entry.Id = id; entry.Damage = damage; }
            entry.Tick = running ? entry.Tick : Now + interval;
            entry.Until = Mathf.Max(entry.Until, Now + duration);
        }

        private void ResetExpansion()
        {
            Array.Clear(statuses, 0, statuses.Length);
            ultimateCharge = ultimateOpened = nextUltimatePulse = 0;
            ultimatePulses = 0;
            ultimateId = Ability.Count;
        }

        /// <summary>
        /// A true result consumes the block press even when the ultimate is not charged or is still
        /// pulsing. The result is false only when the selected hero has no ultimate, so
        /// BlockPressed goes on to its later handlers.
        /// </summary>
        private bool TryUltimate()
        {
            Ability key = Selected;
            if (key == Ability.Count || !BattleSystems.Ultimates.TryGetValue(key, out Ultimate ultimate)) return false;
            // Treats a charge of 0.999 or more as full, which allows for float rounding.
            if (ultimateCharge < .999f || ultimatePulses != 0) return true;
            ultimateCharge = 0;
            ultimateId = key;
            ultimateOpened = nextUltimatePulse = Now;
            bool bleed = ultimate.Effect == Affliction.Bleed;
            // A Bleed ultimate is centred on the caster and pulses once. Any other effect lands 5
            // units along the aim, or short of a wall, and pulses five times.
            ultimateCenter = bleed ? (Vector2)transform.position : ForwardPoint(transform.position, Aim, 5);
            ultimatePulses = bleed ? 1 : 5;
            HeroVisuals.Emit(key, transform.position, ultimateCenter, 1, .62f);
            // The visual style number is 7 plus the affliction's numeric value.
            HeroVisuals.Emit(key, ultimateCenter, ultimateCenter + Vector2.right * ultimate.Radius, 7 + (int)ultimate.Effect, bleed ? 1 : 4.3f);
            // nextUltimatePulse equals Now here, so the first pulse fires on this same press.
            UpdateUltimate();
            return true;
        }

        /// <summary>
        /// Fires one pulse every 0.85 s while pulses remain. Losing the card, or passing 4.4 s
        /// after opening, cancels the rest. Five pulses fall at 0, 0.85, 1.7, 2.55 and 3.4 s,
        /// inside that window.
        /// </summary>
        private void UpdateUltimate()
        {
            if (ultimatePulses <= 0 || Now < nextUltimatePulse) return;
            if (!Has(ultimateId) || Now > ultimateOpened + 4.4f) { ultimatePulses = 0; return; }
            Ultimate ultimate = BattleSystems.Ultimates[ultimateId];
            // A Poison ultimate grows with each pulse. With 5 pulses left its radius is 0.64 ×
            // Radius, with 4 left 0.73 ×, and with 1 left the full Radius.
            float radius = ultimate.Effect == Affliction.Poison ? ultimate.Radius * Mathf.Lerp(.64f, 1, (5 - ultimatePulses) / 4f) : ultimate.Radius;
            bool bleed = ultimate.Effect == Affliction.Bleed;
            // Affects at most six nearby enemies per pulse and skips any that are blocking.
            foreach (Player target in Combat.Nearby(Player, ultimateCenter, radius).Take(6))
            {
                if (target.data.block.IsBlocking()) continue;
                // Bleed deals 6, Burn, Poison and Decay deal 4, and other effects deal 0. Bleed
                // lasts 2.4 s, the others 1.2 s.
                float damage = bleed ? 6 : ultimate.Effect is Affliction.Burn or Affliction.Poison or Affliction.Decay ? 4 : 0;
                BattleSystems.Inflict(Player, target, ultimateId, ultimate.Effect, bleed ? 2.4f : 1.2f, damage);
                if (ultimate.Effect == Affliction.Warp) Combat.Pull(Player, target, ultimateCenter, 5);
                Combat.Bonus(Player, target, bleed ? 36 : 7, ultimateId, bleed ? 13 : 0);
                if (ultimate.Effect == Affliction.Shock) Visuals.Lightning(ultimateId, ultimateCenter, target.transform.position);
            }
            ultimatePulses--;
            nextUltimatePulse = Now + .85f;
        }

        internal IEnumerable<string> ActiveRelics => activeRelics;
        /// <summary>
        /// A relic counts only with faction synergy enabled and both the hero card and the relic
        /// card in the deck.
        /// </summary>
        private bool HasRelic(Ability hero, Ability relic) => Plugin.FactionSynergy && deck.Contains(hero) && deck.Contains(relic);
        /// <summary>
        /// Adds 0.09 for a specialist faction and 0.12 for Magnus with the Force Staff, for up to
        /// 0.21.
        /// </summary>
        internal float AmmoSpecial(Ability id) => (Specialist(Progression.Faction(id)) ? .09f : 0) + (id == Ability.Magnus && HasRelic(id, Ability.ForceStaff) ? .12f : 0);
        /// <summary>
        /// Trazyn holding either exhibit relic gets 83% cooldowns, so a 30 s cooldown becomes 24.9
        /// s.
        /// </summary>
        private float RelicCooldown(Ability id, float seconds) =>
            id == Ability.Trazyn && (HasRelic(id, Ability.ScarabRelic) || HasRelic(id, Ability.ChronometricCube)) ? seconds * .83f : seconds;
        internal int CountFaction(int faction) => factions[faction];
        internal static bool DefensiveEvolution(Ability id) => id is Ability.TerminatorArmor or Ability.Chitin or Ability.Necrodermis;
        internal int FactionCopies(int faction) => factionCopies[faction];
        /// <summary>
        /// Requires synergy, at least 5 distinct heroes of the faction, and at least 7 cards of it
        /// in total.
        /// </summary>
        private bool Specialist(int faction) => Plugin.FactionSynergy && factions[faction] >= 5 && factionCopies[faction] >= 7;
        internal bool Evolved(Ability id) => evolved[(int)id];
        internal bool Linked(Ability id) => linked[(int)id];
        internal float FormationDamage => 1 + buildDamage;
        internal float FormationRate => 1 + buildRate;
        internal float FormationMove => 1 + buildMove;
        /// <summary>
        /// Adds 0.12 for an evolved hero, 0.12 for a linked one, the faction's Second value at 5
        /// distinct heroes, and 0.08 for a specialist. With all four, the result is 1.32 plus
        /// Second.
        /// </summary>
        internal float SpecialPower(Ability id) => 1 + (Evolved(id) ? .12f : 0) + (Linked(id) ? .12f : 0) +
            (Plugin.FactionSynergy && factions[Progression.Faction(id)] >= 5 ? Progression.Factions[Progression.Faction(id)].Second : 0) +
            (Specialist(Progression.Faction(id)) ? .08f : 0);

        /// <summary>
        /// Rebuilds the whole build from the current cards. Update calls it every 0.25 s and
        /// BlockPressed calls it before acting. The bonuses are capped at the end, after relics are
        /// added.
        /// </summary>
        internal void ReadBuild()
        {
            deck.Clear();
            Array.Clear(factions, 0, factions.Length);
            Array.Clear(factionCopies, 0, factionCopies.Length);
            Array.Clear(linked, 0, linked.Length);
            if (!Player || Player.data == null) return;
            foreach (CardInfo card in Player.data.currentCards)
                if (card && card.GetComponent<GrimdarkCard>() is { } hero)
                {
                    int faction = Progression.Faction(hero.Ability);
                    factionCopies[faction]++;
                    // deck.Add is true only for the first copy, so factions counts distinct heroes
                    // while factionCopies counts every copy.
                    if (deck.Add(hero.Ability)) factions[faction]++;
                }
            buildHp = buildDamage = buildRate = buildMove = buildHeal = buildJump = 0;
            activeRelics.Clear();
            for (int index = 0; index < factions.Length; index++)
            {
                // A faction's formation bonuses apply only with synergy enabled and at least three
                // distinct heroes of it.
                if (!Plugin.FactionSynergy || factions[index] < 3) continue;
                Formation formation = Progression.Factions[index];
                buildHp += formation.Hp;
                buildDamage += formation.Damage;
                buildRate += formation.Rate;
                buildMove += formation.Speed;
                buildHeal += formation.Regen;
                // At five or more distinct heroes, faction index 10 adds movement and jump, and
                // indices 11 and 12 add fire rate.
                if (factions[index] >= 5 && index == 10) { buildMove += .06f; buildJump += .12f; }
                if (factions[index] >= 5 && (index == 11 || index == 12)) buildRate += .09f;
            }
            foreach (Ability evolution in Progression.Evolves)
            {
                // An evolution unlocks when its card is held and its faction has at least four
                // distinct heroes. Defensive evolutions add 5% health and the others 3.5% damage.
                bool unlocked = deck.Contains(evolution) && factions[Progression.Faction(evolution)] >= 4;
                if (unlocked)
                {
                    if (DefensiveEvolution(evolution)) buildHp += .05f;
                    else buildDamage += .035f;
                    // Plays the unlock effect once per unlock, and only while acting. Losing the
                    // unlock clears the flag, so regaining it plays the effect again.
                    if (!shownEvolution[(int)evolution] && Acting)
                    {
                        shownEvolution[(int)evolution] = true;
                        HeroVisuals.Emit(evolution, transform.position, (Vector2)transform.position + Vector2.right * 1.8f, 2, .48f);
                    }
                }
                else shownEvolution[(int)evolution] = false;
                evolved[(int)evolution] = unlocked;
            }
            foreach (var pair in Progression.Pairs)
                if (deck.Contains(pair.Item1) && deck.Contains(pair.Item2))
                    linked[(int)pair.Item1] = linked[(int)pair.Item2] = true;
            // Relics are read before the caps, so their bonuses count against the same limits.
            ReadRelics();
            // Caps health and damage at +30%, fire rate at +25%, movement at +22%, and
            // regeneration at 3 health per second, since UpdateFormation heals buildHeal once a
            // second.
            buildHp = Mathf.Min(buildHp, .3f);
            buildDamage = Mathf.Min(buildDamage, .3f);
            buildRate = Mathf.Min(buildRate, .25f);
            buildMove = Mathf.Min(buildMove, .22f);
            buildHeal = Mathf.Min(buildHeal, 3);
        }

        /// <summary>
        /// Adds relic bonuses on top of the formation totals and records a localized label for each
        /// active relic. Nothing applies without faction synergy.
        /// </summary>
        private void ReadRelics()
        {
            void Label(string ru, string en) => activeRelics.Add(Localization.Text(ru, en));
            if (!Plugin.FactionSynergy) return;
            if (HasRelic(Ability.Lucius, Ability.PhoenixBlade)) { buildDamage += .08f; Label("Клинок Люция", "Lucius' blade"); }
            // The Holofield card pays off only with a faction-10 hero that has a castable rule.
            if (deck.Contains(Ability.Holofield) && deck.Any(id => Progression.Faction(id) == 10 && HeroRules.TryGet(id, out _)))
            {
                buildMove += .08f;
                Label("Голографический танец", "Holographic dance");
            }
            if (HasRelic(Ability.Farsight, Ability.XV8)) { buildHp += .07f; buildJump += .08f; Label("Костюм Фарсайта", "Farsight's battlesuit"); }
            if (HasRelic(Ability.Magnus, Ability.ForceStaff)) Label("Посох Магнуса", "Magnus' staff");
            if (HasRelic(Ability.Trazyn, Ability.ScarabRelic) || HasRelic(Ability.Trazyn, Ability.ChronometricCube)) Label("Экспонаты Тразина", "Trazyn's exhibits");
        }

        /// <summary>
        /// Changes stats by the ratio of new to old bonus instead of multiplying again. Example:
        /// applied movement 1.1 and new 1.2 gives speed × 1.2/1.1, so bonuses never compound.
        /// </summary>
        private void UpdateFormation()
        {
            if (!Mathf.Approximately(appliedMovement, FormationMove))
            {
                Player.data.stats.movementSpeed *= FormationMove / appliedMovement;
                appliedMovement = FormationMove;
            }
            float jump = 1 + buildJump;
            // jump is compared exactly while movement uses Mathf.Approximately. Both reapply only
            // on change.
            if (appliedJump != jump)
            {
                Player.data.stats.jump *= jump / appliedJump;
                appliedJump = jump;
            }
            // Subtracts the current bonus to recover the underlying max health, with a floor of 1.
            // Example: max 130 with bonus 30 gives base 100, and buildHp 0.2 gives a new bonus of
            // 20.
            float baseHealth = Mathf.Max(1, Max - buildHealth);
            float bonus = Mathf.Max(0, baseHealth * buildHp);
            if (!Mathf.Approximately(buildHealth, bonus))
            {
                Player.data.maxHealth = baseHealth + bonus;
                // Max now reads the new maxHealth. Health rises only when the bonus grows, so in
                // the example above, shrinking from 30 to 20, health is not raised.
                Player.data.health = Mathf.Min(Max, Player.data.health + Mathf.Max(0, bonus - buildHealth));
                buildHealth = bonus;
            }
            // Regeneration runs once per second through Heal, which does nothing when not acting
            // or at full health.
            if (Now >= nextHeal) { nextHeal = Now + 1; Heal(buildHeal); }
        }

        /// <summary>
        /// Undoes everything UpdateFormation applied: it removes the health bonus, divides out
        /// movement and jump, and clears evolution flags. The null checks let it run during Awake
        /// or OnDisable.
        /// </summary>
        private void ResetFormation()
        {
            if (buildHealth > 0 && Player && Player.data)
            {
                Player.data.maxHealth = Mathf.Max(1, Max - buildHealth);
                Player.data.health = Mathf.Min(Player.data.health, Max);
            }
            if (appliedMovement != 1 && Player && Player.data && Player.data.stats) Player.data.stats.movementSpeed /= appliedMovement;
            if (appliedJump != 1 && Player && Player.data && Player.data.stats) Player.data.stats.jump /= appliedJump;
            appliedJump = appliedMovement = 1;
            buildHealth = nextHeal = 0;
            Array.Clear(shownEvolution, 0, shownEvolution.Length);
            Array.Clear(evolved, 0, evolved.Length);
        }

        /// <summary>
        /// Returns the rule unchanged without evolution, link or specialist status. Otherwise it
        /// returns a scaled copy. Example: evolved and specialist gives a scale of 1.12, so range ×
        /// 1.12 and duration × 1.32. Power, damage and cooldown are copied as they are.
        /// </summary>
        private HeroRule Improved(Ability id, HeroRule rule)
        {
            bool specialist = Specialist(Progression.Faction(id));
            if (!Evolved(id) && !Linked(id) && !specialist) return rule;
            float scale = 1 + (Evolved(id) ? .12f : 0) + (Linked(id) ? .1f : 0);
            return new HeroRule
            {
                Power = rule.Power, Cooldown = rule.Cooldown, Damage = rule.Damage, Duration = rule.Duration * (scale + (specialist ? .2f : 0)),
                Range = rule.Range * scale, NameRu = rule.NameRu, NameEn = rule.NameEn, DescRu = rule.DescRu, DescEn = rule.DescEn
            };
        }

        internal Player Player { get; private set; }
        private float Now => Time.time;
        private float Max => Player.data.maxHealth;
        /// <summary>
        /// Acting requires an active combat, a living player, and that the local client owns this
        /// player.
        /// </summary>
        internal bool Acting => Combat.Active && Combat.Alive(Player) && Combat.Owns(Player);
        /// <summary>
        /// Frozen is true only inside the scheduled window and only for the current point.
        /// </summary>
        internal bool Frozen => Combat.Active && point == Plugin.Point && Now >= freezeStart && Now < frozen;
        internal bool Flying => Active(out HeroRule active) && active.Flight;
        internal bool Boosting => Active(out HeroRule active) && (active.Power == Power.Roar || active.Power == Power.Berserk || active.Power == Power.Tactics || active.Power == Power.Forge || active.Power == Power.Implants || active.Power == Power.Rush);
        /// <summary>
        /// Berserk raises gun damage to 1.48× and Roar to 1.27×. Other modes leave it at 1.
        /// </summary>
        internal float GunDamage => Active(out HeroRule active) && active.Power == Power.Berserk ? 1.48f : Active(out active) && active.Power == Power.Roar ? 1.27f : 1f;
        internal bool Has(Ability key) => Player && Player.data.currentCards.Any(c => c && c.GetComponent<GrimdarkCard>() is { } g && g.Ability == key);
        internal bool HasAny => Combat.Alive(Player) && Player.data.currentCards.Any(c => c && c.GetComponent<GrimdarkCard>());
        /// <summary>
        /// The modulo keeps slot in range even if choices shrank since the last Choices call.
        /// </summary>
        internal Ability Selected => choices.Count == 0 ? Ability.Count : choices[slot % choices.Count];
        internal float Cooldown(Ability key) => Mathf.Max(0, ready[(int)key] - Now);
        /// <summary>
        /// A rule whose end time has passed still counts as inactive here, even before Update
        /// clears it.
        /// </summary>
        internal bool Active(out HeroRule rule) { rule = activeRule; return rule != null && Now < ends; }
        internal float Remaining => Mathf.Max(0, ends - Now);
        /// <summary>
        /// Falls back to facing right when the aim vector is shorter than 0.2, since 0.04 is its
        /// square.
        /// </summary>
        internal Vector2 Aim { get { Vector2 aim = Player.data.aimDirection; return aim.sqrMagnitude > .04f ? aim.normalized : Vector2.right; } }

        private void Awake() { Player = GetComponent<Player>(); ResetState(); }
        /// <summary>
        /// Keeps cooldowns, so disabling the component does not refresh abilities within a point.
        /// </summary>
        private void OnDisable() => ResetState(false);

        /// <summary>
        /// DropBuffs and ResetFormation run first so stat multipliers are divided out before their
        /// trackers reset. With resetCooldowns false, cast and muster cooldowns, the ally order and
        /// the revive flags survive.
        /// </summary>
        internal void ResetState(bool resetCooldowns = true)
        {
            DropBuffs();
            ResetFormation();
            ResetExpansion();
            ResetEternal(resetCooldowns);
            ResetAllies(resetCooldowns);
            HeroVisuals.Clear(Player);
            point = Plugin.Point; active = Ability.Count; activeRule = null;
            ends = frozen = freezeStart = slowed = ward = nextTick = sampleAt = 0; locked = false; slot = charges = scrapShots = 0; sharedChoice = Ability.Count;
            fields.Clear(); history.Clear();
            if (resetCooldowns) { Array.Clear(ready, 0, ready.Length); revivedThisPoint = false; }
        }

        /// <summary>
        /// Ends the mode without the finishing burst if it belongs to the ability, removes that
        /// ability's zones, and rebuilds choices.
        /// </summary>
        internal void Invalidate(Ability ability)
        {
            if (active == ability) EndMode(false);
            fields.RemoveAll(f => f.Ability == ability);
            Choices();
        }

        /// <summary>
        /// Collects the distinct heroes that have a rule, in Ability enum order, and truncates the
        /// list to Plugin.HeroLimit. An out-of-range slot returns to the first hero.
        /// </summary>
        private void Choices()
        {
            choices.Clear();
            if (!Player || Player.data == null) return;
            foreach (CardInfo card in Player.data.currentCards)
                if (card && card.GetComponent<GrimdarkCard>() is { } hero &&
                    HeroRules.TryGet(hero.Ability, out _) && !choices.Contains(hero.Ability))
                    choices.Add(hero.Ability);
            choices.Sort();
            if (choices.Count > Plugin.HeroLimit) choices.RemoveRange(Plugin.HeroLimit, choices.Count - Plugin.HeroLimit);
            if (slot >= choices.Count) slot = 0;
        }

        /// <summary>
        /// Tries its handlers in a fixed order and stops at the first that handles the press. The
        /// order is: ally command, up plus ultimate, repeat action of the running mode, ending a
        /// flight or Fate mode, down to cycle heroes, and finally casting the selected hero.
        /// </summary>
        internal void BlockPressed()
        {
            if (!Acting || Frozen) return;
            if (point != Plugin.Point) ResetState();
            Choices();
            ReadBuild();
            if (ReadAllyCommand()) return;
            // Stick up routes to the ultimate. TryUltimate returns false only when the selected
            // hero has no ultimate.
            if (Player.data.input && Player.data.input.direction.y > .65f && TryUltimate())
                return;
            if (Active(out HeroRule rule) && RepeatEternal(rule))
                return;
            if (Active(out HeroRule active))
            {
                // Blocking during a flight mode or Fate ends it early. Dive first drops toward the
                // ground, up to 6 units down, landing 0.8 above any wall it hits.
                if (active.Flight || active.Power == Power.Fate)
                {
                    if (active.Power == Power.Dive)
                    {
                        Vector2 down = (Vector2)transform.position + Vector2.down * 6;
                        RaycastHit2D hit = Combat.FindWall(transform.position, down);
                        Move(hit.collider ? hit.point + Vector2.up * .8f : down);
                    }
                    // Fate moves back to the cast point and restores health lost since the cast,
                    // capped at 28% of max. Example: max 100, cast at 80, now at 30, so it heals
                    // min(50, 28) = 28.
                    if (active.Power == Power.Fate) { Move(anchor); Heal(Mathf.Clamp(saveHealth - Player.data.health, 0, Max * .28f)); }
                    EndMode(true); return;
                }
            }
            if (choices.Count == 0) return;
            // Stick down cycles heroes only when more than one is available, and tells other
            // clients the new choice.
            if (choices.Count > 1 && Player.data.input && Player.data.input.direction.y < -.65f)
            {
                slot = (slot + 1) % choices.Count;
                ShareChoice();
                return;
            }
            Ability key = Selected;
            // No cast while on cooldown or while any mode is running.
            if (Now < ready[(int)key] || Active(out _)) return;
            if (HeroRules.TryGet(key, out HeroRule baseRule) && Cast(key, Improved(key, baseRule)))
            {
                // The cooldown comes from the base rule, not the improved one, so evolutions never
                // change it. Only Trazyn's relics shorten it. A failed Cast sets no cooldown.
                ready[(int)key] = Now + RelicCooldown(key, baseRule.Cooldown);
                HeroVisuals.Emit(key, transform.position, (Vector2)transform.position + Aim, 1, .28f);
            }
        }

        /// <summary>
        /// Runs once per frame. It resets on a new point, rereads the build every 0.25 s, and while
        /// not acting tears down mode, zones and formation bonuses. Otherwise it samples history
        /// and ticks formation, expansion, mode expiry, Forge, zones and eternal effects.
        /// </summary>
        private void Update()
        {
            if (point != Plugin.Point) ResetState();
            if (Now >= buildSampleAt)
            {
                buildSampleAt = Now + .25f;
                Choices(); ReadBuild();
            }
            if (!Acting)
            {
                if (active != Ability.Count || fields.Count > 0) { EndMode(false); fields.Clear(); }
                if (buildHealth > 0 || appliedMovement != 1 || appliedJump != 1) ResetFormation();
                return;
            }
            if (Now >= sampleAt)
            {
                sampleAt = Now + .25f;
                // Each sample is 0.25 s apart and the queue keeps 16, which covers Rewind's
                // 1.7–3.5 s window.
                history.Enqueue((Now, transform.position, Player.data.health));
                while (history.Count > 16) history.Dequeue();
            }
            UpdateFormation();
            UpdateExpansion();
            // A mode that expires while its card is held finishes with its end effect. Losing the
            // card ends it quietly.
            if (active != Ability.Count && (!Has(active) || Now >= ends)) EndMode(Has(active));
            // Forge has one charge, and Mode schedules nextTick at half the duration. At that
            // point it grants a ward of 16% of max health and reloads once.
            if (Active(out HeroRule mode) && mode.Power == Power.Forge && charges == 1 && Now >= nextTick)
            {
                charges = 0;
                ward = Mathf.Max(ward, Max * .16f);
                Reload();
                HeroVisuals.Emit(active, transform.position, transform.position, 2, .5f);
            }
            TickFields();
            TickEternal();
        }

        /// <summary>
        /// Starts a timed mode. ward is the shield fraction of max health, so 0.22 at max 100
        /// absorbs 22. Movement and size factors are multiplied into stats and remembered so
        /// DropBuffs can divide them out.
        /// </summary>
        private void Mode(Ability id, HeroRule rule, float shield = 0, int shots = 0, float movement = 1, float size = 1)
        {
            active = id; activeRule = rule; ends = Now + rule.Duration; anchor = transform.position; direction = Aim;
            saveHealth = Player.data.health; ward = shield * Max; charges = shots; nextTick = Now + rule.Duration * .5f;
            movementFactor = movement; sizeFactor = size;
            Player.data.stats.movementSpeed *= movement;
            Player.data.stats.sizeMultiplier *= size;
            // Size changes need WasUpdated to take effect, so it is called only when size actually
            // changes.
            if (size != 1) Player.data.stats.WasUpdated();
            // Flight modes use visual style 3, hidden modes style 4, and all others style 2.
            int visual = rule.Flight ? 3 : IsHidden(rule.Power) ? 4 : 2;
            HeroVisuals.Attach(id, Player, visual, rule.Duration);
        }

        /// <summary>
        /// Divides out the mode's movement and size multipliers, then sets both to 1, so a second
        /// call changes nothing.
        /// </summary>
        private void DropBuffs()
        {
            if (Player && Player.data && Player.data.stats)
            {
                Player.data.stats.movementSpeed /= movementFactor;
                Player.data.stats.sizeMultiplier /= sizeFactor;
                if (sizeFactor != 1) Player.data.stats.WasUpdated();
            }
            movementFactor = sizeFactor = 1;
        }

        /// <summary>
        /// Clears mode state before anything else, so the Burst below cannot see the old mode.
        /// Dive, Ascend and Implants end with a burst only when finish is true and the player is
        /// still acting.
        /// </summary>
        private void EndMode(bool finish)
        {
            Ability id = active; HeroRule rule = activeRule; activeRule = null; active = Ability.Count; ends = ward = charges = 0;
            DropBuffs();
            HeroVisuals.Detach(Player);
            if (finish && Acting && rule != null && (rule.Power == Power.Dive || rule.Power == Power.Ascend || rule.Power == Power.Implants))
                Burst(id, transform.position, rule.Range, rule.Damage, 12);
        }

        private static bool IsHidden(Power power) => power is Power.Veil or Power.Hunt or Power.ShadowFlight or Power.Ambush;

        /// <summary>
        /// Reduces enemy damage in order: Ascend to 65%, Barrier or Anchor to 64% within range of
        /// the cast point, ward absorption, MindWard, Lucius' one-time survival, then the Return or
        /// Grace revive. Example: 100 damage in Barrier range with a ward of 22 gives 64, then 42
        /// left after the ward.
        /// </summary>
        internal Vector2 Incoming(Vector2 damage, Player attacker, bool lethal)
        {
            if (!Combat.Enemy(Player, attacker)) return damage;
            if (!Active(out HeroRule mode))
                return EternalIncoming(damage, attacker, lethal);
            Ability id = active;
            float amount = damage.magnitude;
            if (mode.Power == Power.Ascend) amount *= .65f;
            if ((mode.Power == Power.Barrier || mode.Power == Power.Anchor) && Vector2.Distance(transform.position, anchor) <= mode.Range)
                amount *= .64f;
            // A Dome ward absorbs only while ProjectileDamageProbe.Active is set. Other wards
            // absorb any enemy hit.
            if (ward > 0 && (mode.Power != Power.Dome || ProjectileDamageProbe.Active))
            {
                float block = Mathf.Min(ward, amount);
                amount -= block; ward -= block;
                // Counter strikes back once, on the first hit its ward absorbs, unless the hit is
                // flagged Combat.Secondary.
                if (mode.Power == Power.Counter && charges > 0 && !Combat.Secondary)
                {
                    charges = 0; Combat.Bonus(Player, attacker, mode.Damage, id, 10);
                    HeroVisuals.Emit(id, transform.position, attacker.transform.position, 1, .3f);
                }
            }
            // Each of MindWard's two charges reflects min(18, 35%) of the hit and reduces it to
            // 58%. Example: 40 reflects 14 and leaves 23.2.
            if (mode.Power == Power.MindWard && charges > 0 && !Combat.Secondary)
            {
                charges--; Combat.Bonus(Player, attacker, Mathf.Min(18, amount * .35f), id);
                amount *= .58f;
            }
            // The Lucius check sees the already reduced amount, so earlier reductions can keep it
            // from being used.
            damage = EternalIncoming(damage.normalized * amount, attacker, lethal);
            amount = damage.magnitude;
            // A lethal hit during Return or Grace, with its charge unused, grants one extra
            // respawn, at most once per point. It then strikes the attacker for Return or bursts
            // around the player for Grace.
            if (lethal && amount > Player.data.health && charges > 0 && !revivedThisPoint && (mode.Power == Power.Return || mode.Power == Power.Grace))
            {
                charges = 0; revivedThisPoint = true;
                Player.data.stats.remainingRespawns++;
                if (mode.Power == Power.Return) Combat.Bonus(Player, attacker, mode.Damage, id, 8);
                else Burst(id, transform.position, mode.Range, mode.Damage, 6);
                HeroVisuals.Emit(id, transform.position, transform.position, 2, .6f);
            }
            return damage.normalized * amount;
        }

        /// <summary>
        /// Multiplies one factor per 'n' buff on every hero card, so duplicate cards stack.
        /// Example: two buffs of 20 give 0.64, and Berserk or Implants then gives about 0.37. The
        /// result never drops below 0.2.
        /// </summary>
        internal float Resistance()
        {
            float value = 1; if (!Player || Player.data == null) return value;
            foreach (CardInfo card in Player.data.currentCards)
                if (card && card.GetComponent<GrimdarkCard>() is { } hero)
                    foreach (CardBuff buff in HeroRules.Buffs(hero.Ability)) if (buff.Kind == 'n') value *= 1 - buff.Amount / 100f;
            if (Active(out HeroRule active) && (active.Power == Power.Berserk || active.Power == Power.Implants)) value *= .58f;
            return Mathf.Max(.2f, value);
        }

        /// <summary>
        /// The slow only extends. A new freeze starts after delay unless already frozen, in which
        /// case the current start is kept and the end is extended. Clearing locked makes Drive
        /// capture the position again.
        /// </summary>
        internal void Stasis(float slowSeconds, float freezeSeconds, float delay)
        {
            if (!Acting) return;
            if (point != Plugin.Point) ResetState();
            slowed = Mathf.Max(slowed, Now + slowSeconds);
            if (freezeSeconds > 0)
            {
                freezeStart = Frozen ? freezeStart : Now + delay;
                frozen = Mathf.Max(frozen, Now + delay + freezeSeconds); frozenAt = transform.position; locked = false;
            }
        }

        /// <summary>
        /// Called with the physics velocity. While frozen it pins the player at the captured spot.
        /// While flying it replaces velocity with stick input at 9.5 × FormationMove, with held
        /// jump forcing upward and each axis zeroed when a wall lies within a short probe. Any slow
        /// then scales the result to 62%.
        /// </summary>
        internal void Drive(ref Vector2 velocity)
        {
            if (!Acting) return;
            if (Frozen)
            {
                if (!locked) { frozenAt = transform.position; locked = true; }
                Player.data.playerVel.position = frozenAt;
                velocity = Vector2.zero;
                return;
            }
            if (Flying && Player.data.input)
            {
                Vector2 direction = Player.data.input.direction;
                if (Player.data.input.jumpIsPressed) direction.y = Mathf.Max(direction.y, .95f);
                Vector2 desired = Vector2.ClampMagnitude(direction, 1) * 9.5f;
                Vector2 start = transform.position;
                Vector2 horizontal = start + Vector2.right * desired.x * Time.fixedDeltaTime;
                Vector2 vertical = start + Vector2.up * desired.y * Time.fixedDeltaTime;
                // The probes reach 0.38 sideways and 0.46 vertically beyond one physics step, so
                // the player stops just before a wall instead of entering it.
                if (desired.x != 0 && Combat.FindWall(start, horizontal + Vector2.right * Mathf.Sign(desired.x) * .38f).collider)
                    desired.x = 0;
                if (desired.y != 0 && Combat.FindWall(start, vertical + Vector2.up * Mathf.Sign(desired.y) * .46f).collider)
                    desired.y = 0;
                velocity = desired * FormationMove;
            }
            if (Now < slowed || Afflicted(Affliction.Slow)) velocity *= .62f;
        }

        /// <summary>
        /// Hidden modes end on the first successful shot. Shadow Flight bursts at the cast point,
        /// while Hunt and Ambush strike and briefly slow the nearest enemy in range. Charge-based
        /// modes then spend one charge per shot.
        /// </summary>
        internal void SuccessfulShot()
        {
            if (!Acting || !Active(out HeroRule mode)) return;
            Ability id = active;
            EternalShot(mode);
            if (IsHidden(mode.Power))
            {
                EndMode(false);
                if (mode.Power == Power.ShadowFlight) Burst(id, anchor, mode.Range, mode.Damage, 7);
                if (mode.Power == Power.Hunt || mode.Power == Power.Ambush)
                {
                    Player target = Nearest(transform.position, mode.Range);
                    if (target) { Combat.Bonus(Player, target, mode.Damage, id, 7); Combat.ApplyStasis(Player, target, id, 1, 0); }
                }
            }
            if (charges <= 0) return;
            if (mode.Power == Power.Combo)
            {
                charges--; Beam(id, transform.position, Aim, mode.Range, .9f, mode.Damage, 6);
            }
            if (mode.Power == Power.Rush)
            {
                charges--; Move((Vector2)transform.position + Aim * 1.2f);
            }
            if (mode.Power == Power.Tactics)
                charges--;
        }

        /// <summary>
        /// Veil gives 1.5× and Tactics 1.22× while charges remain. Otherwise the Berserk or Roar
        /// gun bonus applies.
        /// </summary>
        internal float ShotMultiplier()
        {
            if (!Active(out HeroRule mode)) return 1;
            if (mode.Power == Power.Veil) return 1.5f;
            if (mode.Power == Power.Tactics && charges > 0) return 1.22f;
            return GunDamage;
        }

        private void Reload()
        {
            Gun gun = Player.data.weaponHandler?.gun;
            if (gun && gun.GetComponentInChildren<GunAmmo>() is { } ammo) ammo.ReloadAmmo();
        }

        /// <summary>
        /// Heals at most the missing health and only while acting, so negative or zero amounts do
        /// nothing.
        /// </summary>
        private void Heal(float amount)
        {
            if (amount > 0 && Acting) Player.data.healthHandler.Heal(Mathf.Min(amount, Mathf.Max(0, Max - Player.data.health)));
        }

        private Player Nearest(Vector2 position, float radius) => Combat.Nearby(Player, position, radius).OrderBy(p => ((Vector3)position - p.transform.position).sqrMagnitude).FirstOrDefault();

        /// <summary>
        /// Stops 0.55 short of the first wall along the axis, or returns the full distance if there
        /// is none.
        /// </summary>
        private Vector2 ForwardPoint(Vector2 origin, Vector2 axis, float distance)
        {
            RaycastHit2D hit = Combat.FindWall(origin, origin + axis * distance);
            return hit.collider ? hit.point - axis * .55f : origin + axis * distance;
        }

        /// <summary>
        /// A landing spot must lie within ±35 horizontally and ±19.4 vertically, with no wall
        /// crossing short 0.8-long probes through it in either axis.
        /// </summary>
        private bool SafeLanding(Vector2 position) =>
            Mathf.Abs(position.x) <= 35 && Mathf.Abs(position.y) <= 19.4f &&
            !Combat.FindWall(position - Vector2.right * .4f, position + Vector2.right * .4f).collider &&
            !Combat.FindWall(position - Vector2.up * .4f, position + Vector2.up * .4f).collider;

        /// <summary>
        /// Teleports only if three parallel rays, at the centre and 0.35 to each side, are clear to
        /// 0.36 past the destination. It returns false and stays put otherwise, including for a
        /// zero-length move.
        /// </summary>
        private bool Move(Vector2 destination)
        {
            Vector2 origin = transform.position;
            Vector2 direction = (destination - origin).normalized;
            if (direction == Vector2.zero || !SafeLanding(destination)) return false;
            for (int lane = -1; lane <= 1; lane++)
            {
                Vector2 side = Vector2.Perpendicular(direction) * lane * .35f;
                if (Combat.FindWall(origin + side, destination + side + .36f * direction).collider) return false;
            }
            Player.data.playerVel.position = destination;
            return true;
        }

        internal bool PortalOpen => Now < portalUntil && Combat.Active && Combat.Alive(Player);
        internal Vector2 PortalEntrance => portalA;
        internal Vector2 PortalExit => portalB;

        /// <summary>
        /// Handles the powers that Cast's own switch does not. False means nothing was cast, so no
        /// cooldown is set.
        /// </summary>
        private bool CastEternal(Ability id, HeroRule rule, Vector2 here, Vector2 aim, Vector2 ahead)
        {
            switch (rule.Power)
            {
                case Power.Mirage:
                    Mode(id, rule);
                    HeroVisuals.Attach(id, Player, 14, 2);
                    // Places three decoys 1.9 units out at -80, 0 and +80 degrees from the aim,
                    // each stopped short of walls.
                    for (int i = 0; i < 3; i++) Summon(id, ActorRole.Decoy, ForwardPoint(here, Quaternion.Euler(0, 0, i * 80 - 80) * aim, 1.9f), i, rule.Duration);
                    return true;
                case Power.Dance:
                    // Dance only starts a mode with three charges. The dashes come from
                    // RepeatEternal on later block presses.
                    Mode(id, rule, 0, 3); return true;
                case Power.Mist:
                    Zone(id, rule, ahead, aim, .65f, 8);
                    for (int i = 0; i < 3; i++) Summon(id, ActorRole.Decoy, ahead, i, rule.Duration);
                    return true;
                case Power.Encore:
                    for (int i = -1; i <= 1; i++) Beam(id, here, Quaternion.Euler(0, 0, i * 16) * aim, rule.Range, .43f, rule.Damage, 7);
                    return true;
                case Power.Mutant:
                    Mode(id, rule, .12f, 0, 1, 1.22f);
                    Zone(id, rule, here, aim, .85f, 7);
                    return true;
                case Power.Arena:
                    Move(ForwardPoint(here, aim, rule.Range));
                    // Three bursts of radius 2.45 follow 0.16 s apart at the player's position
                    // after the leap.
                    for (int i = 0; i < 3; i++) Schedule(id, .16f * i, transform.position, aim, 2.45f, rule.Damage, false);
                    return true;
                case Power.Portal:
                {
                    Vector2 first = here + Vector2.up * .4f;
                    Vector2 second = ForwardPoint(first, aim, rule.Range);
                    // Fails, with no cooldown, when a wall leaves the two portal ends less than
                    // 1.8 apart.
                    if (Vector2.Distance(first, second) < 1.8f) return false;
                    Mode(id, rule);
                    OpenPortals(first, second, rule.Duration);
                    return true;
                }
                case Power.CrossCut:
                {
                    Vector2 side = Vector2.Perpendicular(aim);
                    // The two beams start 1.25 to either side of the player and angle across the
                    // aim line, forming an X.
                    Beam(id, here + side * 1.25f, (aim * rule.Range - side * 2.5f).normalized, rule.Range, .52f, rule.Damage, 7);
                    Beam(id, here - side * 1.25f, (aim * rule.Range + side * 2.5f).normalized, rule.Range, .52f, rule.Damage, 7);
                    return true;
                }
                case Power.Dome:
                    Mode(id, rule, .38f); return true;
                case Power.Constructs:
                    Mode(id, rule); return true;
                case Power.Ghost:
                    // Tries the full range first and then steps back by 0.65 down to 1 unit. It
                    // teleports to the first reachable spot and bursts there, and fails if none
                    // works.
                    for (float distance = rule.Range; distance >= 1; distance -= .65f)
                    {
                        Vector2 spot = ForwardPoint(here, aim, distance);
                        if (!Move(spot)) continue;
                        HeroVisuals.Emit(id, here, spot, 1, .38f);
                        Burst(id, spot, 3.1f, rule.Damage, 11);
                        return true;
                    }
                    return false;
                case Power.Turret:
                    Zone(id, rule, ahead, aim, .85f, 7); return true;
                case Power.Dread:
                    Mode(id, rule, .18f, 0, 1, 1.4f); return true;
                case Power.ShadowDrones:
                    Mode(id, rule, .15f);
                    HeroVisuals.Attach(id, Player, 14, rule.Duration);
                    return true;
                case Power.BloodDance:
                    // Three wide beams fire 0.32 s apart, all from the cast position and aim.
                    for (int i = 0; i < 3; i++) Schedule(id, i * .32f, here, aim, rule.Range, rule.Damage, true);
                    return true;
                default: return false;
            }
        }

        /// <summary>
        /// Summons never live longer than 11 s, whatever the rule duration.
        /// </summary>
        private void Summon(Ability id, ActorRole role, Vector2 here, int index, float life) =>
            summons.Add(EternalActor.Create(Player, id, role, here, index, Mathf.Min(life, 11)));

        private void Schedule(Ability id, float delay, Vector2 here, Vector2 aim, float radius, float amount, bool beam)
        {
            if (sequences.Count < MaxFields) sequences.Add((Now + delay, id, here, aim, radius, amount, beam));
        }

        /// <summary>
        /// Prunes dead summons, then fires due strikes. It iterates backwards so RemoveAt keeps the
        /// rest in place, and drops strikes whose hero card is gone.
        /// </summary>
        private void TickEternal()
        {
            summons.RemoveAll(x => !x || !x.Live);
            for (int i = sequences.Count - 1; i >= 0; i--)
            {
                var sequence = sequences[i];
                if (sequence.Item1 > Now) continue;
                sequences.RemoveAt(i);
                if (!Has(sequence.Item2)) continue;
                if (sequence.Item7) Beam(sequence.Item2, sequence.Item3, sequence.Item4, sequence.Item5, 1.35f, sequence.Item6, 13);
                else Burst(sequence.Item2, sequence.Item3, sequence.Item5, sequence.Item6, 7);
            }
        }

        /// <summary>
        /// A true result consumes the block for Dance, Mirage and Portal even when nothing happens.
        /// Other powers return false and fall through in BlockPressed.
        /// </summary>
        private bool RepeatEternal(HeroRule rule)
        {
            switch (rule.Power)
            {
                case Power.Dance:
                    // Each Dance press dashes to the aimed point and beams along the path. A
                    // blocked dash keeps the charge, and the third dash ends the mode.
                    if (charges <= 0) return true;
                    Vector2 start = transform.position;
                    Vector2 destination = ForwardPoint(start, Aim, rule.Range);
                    if (!Move(destination)) return true;
                    charges--;
                    Beam(active, start, Aim, Vector2.Distance(start, destination), 1.1f, rule.Damage, 7);
                    if (charges == 0) EndMode(false);
                    return true;
                case Power.Mirage:
                    // Swaps with the live decoy at least 0.4 away that lies most nearly along the
                    // aim, by largest dot product. A successful swap consumes the decoy and ends
                    // Mirage.
                    EternalActor exchange = summons.Where(s => s && s.Live && Vector2.Distance(s.Position, transform.position) >= .4f)
                        .OrderByDescending(s => Vector2.Dot(((Vector2)s.Position - (Vector2)transform.position).normalized, Aim)).FirstOrDefault();
                    if (exchange && Move(exchange.Position))
                    {
                        HeroVisuals.Emit(active, anchor, transform.position, 1, .35f);
                        exchange.Expire();
                        EndMode(false);
                    }
                    return true;
                case Power.Portal:
                    if (!PortalOpen) return true;
                    // Standing within 1.45 of either end teleports to the other if it is a safe
                    // landing. The entrance is checked first when both are near.
                    bool first = Vector2.Distance(transform.position, portalA) <= 1.45f;
                    bool second = Vector2.Distance(transform.position, portalB) <= 1.45f;
                    if (first || second)
                    {
                        Vector2 target = first ? portalB : portalA;
                        if (SafeLanding(target)) Player.data.playerVel.position = target;
                    }
                    return true;
                default: return false;
            }
        }

        /// <summary>
        /// Opens portals locally and sends them to the other clients, tagged with the point and the
        /// player's view id. The RPC is skipped offline or outside a room.
        /// </summary>
        private void OpenPortals(Vector2 start, Vector2 end, float duration)
        {
            SetPortals(start, end, duration);
            HeroVisuals.Emit(Ability.Vect, start, start + Vector2.up * 1.15f, 2, duration);
            HeroVisuals.Emit(Ability.Vect, end, end + Vector2.up * 1.15f, 2, duration);
            if (PhotonNetwork.InRoom && !PhotonNetwork.OfflineMode)
                NetworkingManager.RPC_Others(typeof(CombatState), nameof(ReceivePortals), Plugin.Point, Player.data.view.ViewID, start, end, duration);
        }

        private void SetPortals(Vector2 start, Vector2 end, float duration)
        {
            portalA = start;
            portalB = end;
            portalUntil = Now + duration;
        }

        [UnboundRPC]
        private static void ReceivePortals(int point, int source, Vector2 start, Vector2 end, float duration)
        {
            // Ignores portals from another point, durations outside (0, 10], and ends more than 10
            // units apart, since 100 is their squared limit. It applies them only to a living
            // player this client does not own.
            if (point != Plugin.Point || !(duration > 0 && duration <= 10) || (start - end).sqrMagnitude > 100) return;
            Player player = Combat.Find(source);
            if (Combat.Alive(player) && !Combat.Owns(player)) Combat.Attach(player).SetPortals(start, end, duration);
        }

        /// <summary>
        /// A Shadow Drones shot only removes the attached visual. Constructs and Dread fire twin
        /// beams, offset 0.85 to each side, at most once every 0.53 s.
        /// </summary>
        private void EternalShot(HeroRule rule)
        {
            if (rule.Power == Power.ShadowDrones) { HeroVisuals.Detach(Player); return; }
            if (Now < repeatShotAt || rule.Power != Power.Constructs && rule.Power != Power.Dread) return;
            repeatShotAt = Now + .53f;
            Vector2 origin = transform.position;
            Vector2 side = Vector2.Perpendicular(Aim) * .85f;
            Beam(active, origin + side, Aim, rule.Range, .5f, rule.Damage, 4);
            Beam(active, origin - side, Aim, rule.Range, .5f, rule.Damage, 4);
        }

        /// <summary>
        /// With Lucius held, the first lethal enemy hit of a point leaves the player at 30% of max
        /// health. Example: max 100, health 60, hit 80 passes 30, leaving 30. At health 20, health
        /// is raised to 30 and 0 passes.
        /// </summary>
        private Vector2 EternalIncoming(Vector2 damage, Player attacker, bool lethal)
        {
            if (!lethal || eternalSurvived || !Acting || !Combat.Enemy(Player, attacker) || damage.magnitude < Player.data.health || !Has(Ability.Lucius))
                return damage;
            eternalSurvived = true;
            revivedThisPoint = true;
            float minimum = Max * .3f;
            if (Player.data.health < minimum) Player.data.health = minimum;
            Combat.Bonus(Player, attacker, 20, Ability.Lucius, 5);
            HeroVisuals.Emit(Ability.Lucius, transform.position, attacker.transform.position, 1, .45f);
            return damage.normalized * Mathf.Max(0, Player.data.health - minimum);
        }

        /// <summary>
        /// Expires every summon before clearing the lists. Only a new point re-arms Lucius'
        /// survival.
        /// </summary>
        private void ResetEternal(bool resetPoint)
        {
            foreach (EternalActor actor in summons) if (actor) actor.Expire();
            summons.Clear();
            sequences.Clear();
            portalUntil = repeatShotAt = 0;
            if (resetPoint) eternalSurvived = false;
        }

        /// <summary>
        /// Casts the power. ahead is a point 9 units out for Artillery and 4 for others, short of
        /// walls. False leaves the ability off cooldown.
        /// </summary>
        private bool Cast(Ability id, HeroRule rule)
        {
            Vector2 here = transform.position;
            Vector2 aim = Aim;
            Vector2 ahead = ForwardPoint(here, aim, rule.Power == Power.Artillery ? 9 : 4);
            switch (rule.Power)
            {
                case Power.Beam: Beam(id, here, aim, rule.Range, .75f, rule.Damage, 13); break;
                case Power.Slash: Beam(id, here, aim, rule.Range, 1.6f, rule.Damage, 12); break;
                case Power.Trap: Zone(id, rule, ahead, aim, .12f, 48); break;
                case Power.Rewind:
                    // Picks the sample aged 1.7–3.5 s closest to 3 s whose position is safe. The
                    // default tuple has Time 0, which means none was found.
                    var old = history.Where(x => Now - x.Time >= 1.7f && Now - x.Time <= 3.5f)
                        .OrderBy(x => Mathf.Abs(Now - x.Time - 3)).FirstOrDefault(x => SafeLanding(x.Position));
                    if (old.Time == 0) return false;
                    bool moved = Move(old.Position);
                    // Restores health lost since that sample, capped at 30% of max. A negative
                    // value means health is higher now, and Heal ignores it.
                    float heal = Mathf.Min(Max * .3f, old.Health - Player.data.health);
                    Heal(heal);
                    // Fails only when neither the move nor the heal happened.
                    if (!moved && heal <= 0) return false;
                    HeroVisuals.Emit(id, here, transform.position, 1, .45f);
                    break;
                case Power.Roar: Mode(id, rule, 0, 0, 1.1f, 1.24f); Burst(id, here, rule.Range, rule.Damage, 14); break;
                case Power.Tactics: Mode(id, rule, .22f, 3); Reload(); break;
                case Power.Veil: Move(ahead); Mode(id, rule, 0, 0, 1.15f); break;
                case Power.Flight:
                case Power.ShadowFlight:
                case Power.Dive: Mode(id, rule); break;
                case Power.Ascend: Mode(id, rule, .15f); break;
                case Power.Orb:
                case Power.Infect: HeroMissile.Launch(Player, id, rule, here, aim); break;
                case Power.Berserk: Mode(id, rule, 0, 0, 1.32f, 1.31f); break;
                case Power.Gas: Zone(id, rule, here, aim, .7f, 10); break;
                case Power.Hunt: Mode(id, rule, 0, 0, 1.24f); break;
                case Power.Flame: Zone(id, rule, ahead, aim, .75f, 6); break;
                case Power.Twin:
                    Beam(id, here, aim, rule.Range, .65f, rule.Damage, 11);
                    Zone(id, rule, here, aim, .42f, 1);
                    break;
                case Power.Escape:
                    Move(ForwardPoint(here, -aim, rule.Range));
                    Mode(id, rule, .25f, 0, 1.18f);
                    HeroVisuals.Emit(id, here, here + Vector2.up * .1f, 2, 1.8f);
                    break;
                case Power.Forge: Mode(id, rule, .16f, 1); Reload(); break;
                case Power.Storm: Zone(id, rule, here, aim, 1, 4); break;
                case Power.Lattice: Mode(id, rule, .22f); Zone(id, rule, ahead, aim, 1.3f, 3); break;
                case Power.Duel:
                    Vector2 target = ForwardPoint(here, aim, rule.Range);
                    Move(target);
                    if (Beam(id, here, aim, rule.Range, 1.35f, rule.Damage, 9) > 0) Heal(Max * .12f);
                    break;
                case Power.Anchor: Mode(id, rule, .12f); Zone(id, rule, here, aim, 1.1f, 4); break;
                case Power.Counter: Mode(id, rule, .27f, 1); break;
                // Barrier pulses MaxFields times, once every 0.45 s, pushing enemies away from its
                // centre.
                case Power.Barrier: Mode(id, rule, .24f); Zone(id, rule, here, aim, .45f, MaxFields); break;
                case Power.Cone: Zone(id, rule, here, aim, .75f, 4); break;
                case Power.Charge:
                    Move(ForwardPoint(here, aim, rule.Range));
                    Beam(id, here, aim, rule.Range, 1.22f, rule.Damage, 13);
                    Player charged = Nearest(transform.position, 2.9f);
                    if (charged) Combat.ApplyStasis(Player, charged, id, .85f, .28f);
                    break;
                case Power.Artillery: Zone(id, rule, ahead, aim, .95f, 3); break;
                case Power.Rush: Mode(id, rule, 0, 3, 1.33f); break;
                case Power.Rift: Zone(id, rule, ahead, aim, .65f, 8); break;
                case Power.Fan:
                    for (int i = -1; i <= 1; i++) HeroMissile.Launch(Player, id, rule, here, Quaternion.Euler(0, 0, i * 13) * aim);
                    break;
                case Power.Return: Mode(id, rule, 0, 1); Beam(id, here, aim, 6.3f, .96f, rule.Damage, 7); break;
                case Power.Grace: Mode(id, rule, 0, 1); break;
                case Power.Combo: Mode(id, rule, 0, 4); break;
                case Power.Vortex: Zone(id, rule, ahead, aim, .9f, 4); break;
                case Power.MindWard: Mode(id, rule, 0, 2); break;
                case Power.Fate: Mode(id, rule); break;
                case Power.Surgery: Zone(id, rule, here, aim, .8f, 5); break;
                case Power.Implants: Mode(id, rule, 0, 0, 1.15f); break;
                case Power.Ambush: Mode(id, rule, 0, 0, 1.25f); break;
                case Power.Drones: Mode(id, rule, .16f); Zone(id, rule, here, aim, 1.1f, 5); break;
                case Power.Hive: Zone(id, rule, here, aim, 1.45f, 3); break;
                default: return CastEternal(id, rule, here, aim, ahead);
            }
            return true;
        }

        /// <summary>
        /// The number of pulses is ceil(duration / 0.65), so a 3 s cloud pulses 5 times.
        /// </summary>
        internal void PoisonZone(Ability id, Vector2 spot, float damage, float radius, float duration)
            => Zone(id, new HeroRule{Duration = duration, Range = radius, Damage = damage, Power = Power.Gas}, spot, Vector2.right, .65f, Mathf.CeilToInt(duration / .65f));

        /// <summary>
        /// An Infect missile that hits a player spawns a zone that follows that player. Any other
        /// impact bursts, Orb also leaves a small poison cloud, and Fan pulls nearby enemies in.
        /// </summary>
        internal void MissileImpact(Ability id, HeroRule rule, Vector2 spot, Player hit)
        {
            if (rule.Power == Power.Infect && hit)
            {
                HeroField field = Zone(id, rule, spot, Vector2.right, .66f, 8);
                field.Target = hit;
                // HeroField is a struct and Zone appended it last, so the modified copy is written
                // back into the last slot.
                fields[fields.Count - 1] = field;
                return;
            }
            Burst(id, spot, rule.Range, rule.Damage, rule.Power == Power.Orb ? 14 : 5);
            if (rule.Power == Power.Orb) PoisonZone(id, spot, 5, 2.4f, 3);
            if (rule.Power == Power.Fan) foreach (Player target in Combat.Nearby(Player, spot, rule.Range)) Combat.Pull(Player, target, spot, 9);
        }

        /// <summary>
        /// Drops the oldest zone when the list holds MaxFields, so the newest always fits.
        /// </summary>
        private HeroField Zone(Ability id, HeroRule rule, Vector2 where, Vector2 aim, float interval, int pulses)
        {
            if (fields.Count == MaxFields) fields.RemoveAt(0);
            HeroField field = new HeroField
            {
                Ability = id, Power = rule.Power, Position = where, Axis = aim, Born = Now, Expires = Now + rule.Duration,
                Next = Now + interval, Radius = rule.Range, Damage = rule.Damage, Interval = interval, Pulses = pulses
            };
            fields.Add(field);
            if (rule.Power != Power.Twin)
                HeroVisuals.Emit(id, where, where + Vector2.right * rule.Range, rule.Power == Power.Gas || rule.Power == Power.Mist ? 5 : 2, rule.Duration);
            return field;
        }

        /// <summary>
        /// Works backwards so removals keep the rest in place. Each zone is a struct copy, so its
        /// updated timer and pulses are written back after ticking.
        /// </summary>
        private void TickFields()
        {
            for (int i = fields.Count - 1; i >= 0; i--)
            {
                HeroField field = fields[i];
                if (Now > field.Expires || !Has(field.Ability) || field.Pulses <= 0)
                {
                    fields.RemoveAt(i); continue;
                }
                if (Now < field.Next) continue;
                field.Next = Now + field.Interval;
                field.Pulses--;
                // FieldTick returns true for one-shot zones such as Trap and Twin, which are
                // removed after their effect.
                if (FieldTick(field) || field.Pulses == 0)
                {
                    fields.RemoveAt(i); continue;
                }
                fields[i] = field;
            }
        }

        private bool FieldTick(HeroField f)
        {
            Ability id = f.Ability;
            // A targeted zone follows its target, Drones, Hive and Storm follow the caster, and
            // others stay put. life is the 0–1 fraction of the zone's lifetime.
            Vector2 center = f.Target ? (Vector2)f.Target.transform.position : f.Power == Power.Drones || f.Power == Power.Hive || f.Power == Power.Storm ? (Vector2)transform.position : f.Position;
            float life = Mathf.Clamp01((Now - f.Born) / (f.Expires - f.Born));
            // Gas starts at 28% radius and reaches full size at about 37% of its lifetime.
            float radius = f.Power == Power.Gas
                ? f.Radius * Mathf.Lerp(.28f, 1, Mathf.Clamp01(life * 2.7f))
                : f.Radius;
            switch (f.Power)
            {
                case Power.Mist:
                    foreach (Player player in Combat.Nearby(Player, center, radius).Take(6))
                        BattleSystems.Inflict(Player, player, id, Affliction.Slow, .85f, 0);
                    break;
                case Power.Trap:
                    Player victim = Nearest(center, radius);
                    if (!victim) return false;
                    // A Trap with a victim slows for damage+0.8 s and freezes for damage s.
                    // Without a victim it stays armed.
                    Combat.ApplyStasis(Player, victim, id, f.Damage + .8f, f.Damage);
                    return true;
                case Power.Twin: Beam(id, center, f.Axis, radius, .78f, f.Damage, 11); return true;
                case Power.Cone: Beam(id, center, f.Axis, radius, 1.9f, f.Damage, 4); break;
                case Power.Flame: Beam(id, center - f.Axis * 3, f.Axis, radius, 1.15f, f.Damage, 4); break;
                case Power.Lattice: Burst(id, center, radius * (.5f + life * .65f), f.Damage, 7); break;
                // The pulse count is already decremented, so three Artillery pulses land at
                // perpendicular offsets of 2.2, 1.1 and 0.
                case Power.Artillery: Burst(id, center + Vector2.Perpendicular(f.Axis) * ((f.Pulses - 1) * 1.1f), radius, f.Damage, 10); break;
                case Power.Storm:
                    foreach (Player target in Combat.Nearby(Player, center, radius).OrderBy(p => ((Vector3)center - p.transform.position).sqrMagnitude).Take(3))
                    { Combat.Bonus(Player, target, f.Damage, id); Visuals.Lightning(id, center, target.transform.position); }
                    break;
                case Power.Drones:
                    Player droneTarget = Nearest(center, radius);
                    if (droneTarget) { Combat.Bonus(Player, droneTarget, f.Damage, id); HeroVisuals.Emit(id, center + Vector2.up, droneTarget.transform.position, 1, .2f); }
                    break;
                case Power.Hive:
                    Player seekTarget = Nearest(center, radius);
                    if (seekTarget && HeroRules.TryGet(id, out HeroRule seed)) HeroMissile.Launch(Player, id, seed, center, (Vector2)(seekTarget.transform.position - transform.position), seekTarget);
                    break;
                case Power.Rift:
                case Power.Vortex:
                    foreach (Player target in Combat.Nearby(Player, center, radius)) Combat.Pull(Player, target, center, 11);
                    // Rift bursts on every pulse without push. Vortex pulls each pulse and bursts
                    // with push only on its final pulse.
                    if (f.Power == Power.Rift || f.Pulses == 0) Burst(id, center, radius, f.Damage, f.Power == Power.Rift ? 0 : 11);
                    break;
                case Power.Barrier: foreach (Player target in Combat.Nearby(Player, center, radius)) Combat.Pull(Player, target, center, -7); break;
                case Power.Mutant:
                case Power.Turret:
                    Vector2 source = f.Power == Power.Mutant ? (Vector2)transform.position : center;
                    Player shot = Nearest(source, f.Power == Power.Mutant ? 3.3f : radius);
                    if (shot)
                    {
                        Combat.Bonus(Player, shot, f.Damage, id, 3);
                        HeroVisuals.Emit(id, source + Vector2.up * .48f, shot.transform.position, 1, .24f);
                    }
                    break;
                case Power.Surgery:
                    if (((Vector2)transform.position - center).sqrMagnitude <= radius * radius) Heal(Max * .045f);
                    Burst(id, center, radius, f.Damage, 0, true);
                    break;
                case Power.Infect:
                    if (radius > 0) Burst(id, center, radius, f.Damage, 0, true);
                    else if (Combat.Alive(f.Target)) Combat.Bonus(Player, f.Target, f.Damage, id, 0, true);
                    break;
                default: Burst(id, center, radius, f.Damage, 0, true); break;
            }
            return false;
        }

        /// <summary>
        /// Hits living, visible enemies whose position projects onto the segment to the
        /// wall-limited end point within width of the line. Only the first 8 take damage, but the
        /// returned count includes all hits, and Duel uses it to decide its heal.
        /// </summary>
        private int Beam(Ability id, Vector2 start, Vector2 aim, float range, float width, float damage, float push)
        {
            Vector2 end = ForwardPoint(start, aim, range);
            List<Player> hits = new List<Player>();
            if (PlayerManager.instance) foreach (Player target in PlayerManager.instance.players)
                if (Combat.Enemy(Player, target) && Combat.Alive(target) && Combat.Visible(start, target))
                {
                    Vector2 delta = (Vector2)target.transform.position - start;
                    float along = Vector2.Dot(delta, aim);
                    if (along < 0 || along > Vector2.Distance(start, end)) continue;
                    if ((delta - along * aim).sqrMagnitude > width * width) continue;
                    hits.Add(target);
                }
            foreach (Player target in hits.Take(8)) Combat.Bonus(Player, target, damage, id, push);
            HeroVisuals.Emit(id, start, end, 1, .32f);
            return hits.Count;
        }

        /// <summary>
        /// Damages up to 8 enemies within radius. Periodic bursts use visual style 5 and a longer
        /// effect time.
        /// </summary>
        private void Burst(Ability id, Vector2 center, float radius, float damage, float push, bool periodic = false)
        {
            if (radius <= 0) return;
            foreach (Player target in Combat.Nearby(Player, center, radius).Take(8)) Combat.Bonus(Player, target, damage, id, push, periodic);
            HeroVisuals.Emit(id, center, center + Vector2.right * radius, periodic ? 5 : 2, periodic ? .55f : .4f);
        }

        /// <summary>
        /// Prefers the shared choice while its card is held. Otherwise it returns the lowest
        /// Ability value among castable hero cards, or Count when there are none.
        /// </summary>
        internal Ability WeaponHero
            => sharedChoice != Ability.Count && Has(sharedChoice) ? sharedChoice :
               Player?.data?.currentCards?.Where(c => c).Select(c => c.GetComponent<GrimdarkCard>())
            .Where(c => c && HeroRules.TryGet(c.Ability, out _)).Select(c => c.Ability)
            .DefaultIfEmpty(Ability.Count).Min() ?? Ability.Count;
        /// <summary>
        /// Returns true on every fourth call: the 4th, 8th and so on.
        /// </summary>
        internal bool CountScrapShot() => ++scrapShots % 4 == 0;

        /// <summary>
        /// Records the selected hero locally and sends it to other clients so their copy of this
        /// player can use it.
        /// </summary>
        private void ShareChoice()
        {
            sharedChoice = Selected;
            if (PhotonNetwork.InRoom && !PhotonNetwork.OfflineMode)
                NetworkingManager.RPC_Others(typeof(CombatState), nameof(ApplyChoice), Plugin.Point,
                    Player.data.view.ViewID, (int)sharedChoice);
        }

        /// <summary>
        /// Accepts only for the current point, a castable ability, and a living player owned by
        /// another client. Resets that player's stale state first and ignores abilities it does not
        /// hold.
        /// </summary>
        [UnboundRPC]
        private static void ApplyChoice(int point, int source, int ability)
        {
            if (!Combat.Active || Plugin.Point != point || !HeroRules.TryGet((Ability)ability, out _)) return;
            Player player = Combat.Find(source);
            if (!Combat.Alive(player) || Combat.Owns(player)) return;
            CombatState state = Combat.Attach(player);
            if (state.point != point) state.ResetState();
            if (state.Has((Ability)ability)) state.sharedChoice = (Ability)ability;
        }

        /// <summary>
        /// Creates a zero-radius Infect zone on the target that pulses hits times, 0.33 s apart.
        /// The duration is hits × 0.35 + 0.15, so 3 hits last 1.2 s, enough for pulses at 0.33,
        /// 0.66 and 0.99.
        /// </summary>
        internal void FollowUp(Ability id, Player target, float damage, int hits)
        {
            HeroField field = Zone(id, new HeroRule { Duration = hits * .35f + .15f, Range = 0, Damage = damage, Power = Power.Infect },
                target.transform.position, Vector2.zero, .33f, hits);
            field.Target = target;
            fields[fields.Count - 1] = field;
        }

        /// <summary>
        /// Value type, so every change must be written back into the fields list.
        /// </summary>
        private struct HeroField
        {
            internal Ability Ability;
            internal Power Power;
            internal Vector2 Position;
            internal Vector2 Axis;
            internal float Born;
            internal float Expires;
            internal float Next;
            internal float Radius;
            internal float Damage;
            internal float Interval;
            internal int Pulses;
            internal Player Target;
        }

        /// <summary>
        /// One slot per Affliction. Tick is the next damage time and Until the expiry, both in
        /// Time.time.
        /// </summary>
        private struct TimedStatus
        {
            internal Ability Id;
            internal Player Source;
            internal float Until;
            internal float Tick;
            internal float Damage;
        }
    }
}
