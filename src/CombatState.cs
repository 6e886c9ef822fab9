/*
 * Names, cooldowns and key-press dispatch for each hero's abilities, plus the short follow-up
 * attacks some skills arm. ActionName, ActionRemaining and PerformAction run the same ordered
 * checks: war heroes, evolution, the two technology and dark heroes, ascension skills, signature
 * skills, then the hero's original kit. That way the label, the timer and the effect of a slot
 * always come from the same branch. PerformAction dispatches each press. ArmFollow stores a
 * follow-up origin, a 3-second window and a shot count in shared fields. FollowReady, FollowHint,
 * RuneRedirect and FollowAttack then read and use up that state until it expires.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
namespace CyroTix
{
    public sealed partial class CombatState : MonoBehaviour
    {
        /// <summary>
        /// Follow-up state written only by ArmFollow: the point the follow-up fires from or returns
        /// to, the time it expires, and how many shots are left.
        /// </summary>
        private Vector2 followOrigin;
        private float followUntil;
        private int followShots;
        private float nextDiv;
        private float fieldUntil;
        private float fieldRadius;
        private float pulseAt;
        private float fieldAmount;
        private Power fieldPower;
        private Vector2 fieldCenter;
        private int captures;
        private bool ghostSaved;
        private float nurgleRegenElapsed;
        private float throneSettle;
        private float huntUntil;
        private float shadeUntil;
        private float ascensionExtraReady;
        private float nextAscensionImpact;
        private float nextVowHeal;
        private float nextNurgleTrail;
        private Vector2 travelSample;
        private Vector2 shadowOrigin;
        private int hunt;
        private int blessing;
        private float ultimateCharge;
        private float ultimateOpened;
        private float nextUltimatePulse;
        private Vector2 ultimateCenter;
        private int ultimatePulses;
        private float buildHealth;
        private float nextHeal;
        private float buildHp;
        private float buildDamage;
        private float buildRate;
        private float buildMove;
        private float buildHeal;
        private float buildJump;
        private int slot;
        private int charges;
        private HeroRule activeRule;
        private float ends;
        private float frozen;
        private float freezeStart;
        private float slowed;
        private float ward;
        private float nextTick;
        private float saveHealth;
        private bool locked;
        private bool revivedThisPoint;
        private Vector2 anchor;
        private Vector2 direction;
        private Vector2 frozenAt;
        private bool modeReplyUsed;
        private bool modeShotUsed;
        private float guardRelayAt;
        private float sampleAt;
        private float buildSampleAt;
        private BattleWingMesh flightSurfaces;
        private const int MaxFields = 12;
        private float crusadeSwitchReady;
        private float crusadeWardHealth;
        private float crusadeWardUntil;
        private CrusadeBond? crusadeWardBond;
        private float orikanChronologyNext;
        private float crusadeGuard;
        private float crusadeBlockShotUntil;
        private int crusadeBlockShotPoint;
        private string crusadeNotice;
        private float crusadeNoticeUntil;
        private const float ArenaX = 34.6f;
        private const float ArenaTop = 18.6f;
        private const float ArenaBottom = -17.5f;
        /// <summary>
        /// Alias so the technology branches can refer to this hero by a shorter name.
        /// </summary>
        private const Ability Technology = Ability.DarkAgeHumanity;
        private float compute;
        private float technologyElapsed;
        private float technologyTransformUntil;
        private float technologyRepairAt;
        private float technologyChargeAt;
        private float technologyModulesUntil;
        private float technologyShotAt;
        private float technologySwarmUntil;
        private float technologySwarmAt;
        private float technologyNodesUntil;
        private float technologyNodeAt;
        private float technologyRecallUntil;
        private float technologyBeaconUntil;
        private float technologyProtocolAt;
        private float technologyAnalysisAt;
        private float technologySplitAt;
        private float technologyArmorUntil;
        private float technologyArmor;
        private Vector2 technologySwarmPosition;
        private bool technologyReturned;
        private bool technologySwarmReturning;
        private bool technologyForge;
        private int technologyProtocol;
        private int technologyAdapt;
        private int technologyJumps;
        private Player technologyAttacker;
        private bool technologyAnalyzedPeriodic;
        private float decreeEnd;
        private float decreeNext;
        private int decreeCount;
        private float worship;
        private float darkBeamEnd;
        private float darkBeamTick;
        private float darkWardUntil;
        private float darkRegen;
        private float darkImpactReady;
        private float darkUltimateStart;
        private Vector2 darkUltimateAnchor;
        private float darkElapsed;
        private float darkFormLock;
        private float darkShiftUntil;
        private float darkPassiveAt;
        private int darkShifts;
        private int darkUltimateStage;
        private Player darkMarked;
        private float darkMarkUntil;
        private float darkCrownEnd;
        private float darkBarrierReady;
        private float portalUntil;
        private float repeatShotAt;
        private Vector2 portalA;
        private Vector2 portalB;
        private bool eternalSurvived;
        private Vector2 decoyOrigin;
        private float bladeHealAt;
        private float stormPulse;
        private float imperialChannelUntil;
        private float imperialPulse;
        private float imperialSlashUntil;
        private int imperialSlashes;
        private bool imperialWard;
        private float angelLandingAt;
        private Vector2 angelLanding;
        private float nextFeatherFan;
        private float nextSporeHeal;
        private float mortarionBreathUntil;
        private float mortarionBreathNext;
        private float signatureShield;
        private float signatureShieldUntil;
        private Ability signatureShieldHero;
        private int scrapShots;
        private float switchReady;
        private float primarchComboUntil;
        private float primarchBlockReady;
        private float primarchReplyReady;
        private Vector2 primarchCastOrigin;
        private float coraxDecoyUntil;
        private Vector2 dartPosition;
        private Vector2 dartAxis;
        private float dartStart;
        private bool dartFlying;
        private bool focusedVolley;
        private float warPulse;
        private float warRepeat;
        private float wardEnd;
        private float nextShot;
        private float nextIncome;
        private float nextInk;
        private int imbued;
        private int intercepts;
        private int sequence;
        /// <summary>
        /// The order of checks matters, because several heroes match more than one branch. An
        /// ascension name overrides both the signature and the original name. A signature skill is
        /// shown only where SignatureOn places it. An empty result means the slot has no ability
        /// for this hero.
        /// </summary>
        internal static string ActionName(Ability id, AbilityAction action, int form = 1)
        {
            if (WarHero(id)) return WarName(id, action);
            if (action == AbilityAction.Evolution)
                return DivineDraft.IsAbsolute(id) ? "Следующая форма" : "";
            if (id == Ability.DarkAgeHumanity)
                return TechnologyActionName(action, form);
            if (id == Ability.DarkKing && action != AbilityAction.Hero)
                return DarkActionName(action, form);
            var ascension = AscensionActionName(id, action);
            if (ascension.Length > 0) return ascension;
            HeroSignature signature;
            // The signature skill takes over only the one slot SignatureOn picks, so the other
            // slots fall through to their original names.
            if (SignatureOn(id, action) && HeroRework.TryGet(id, out signature)) return signature.Skill;
            return OriginalActionName(id, action);
        }

        /// <summary>
        /// The signature skill fills a gap in the kit. It goes in Secondary when the hero has no
        /// original secondary. It goes in Special when the hero has an original secondary but no
        /// special name. It never applies when an ascension skill already names the slot or the
        /// hero has no rework entry.
        /// </summary>
        private static bool SignatureOn(Ability id, AbilityAction action)
        {
            if (AscensionActionName(id, action).Length > 0 || !HeroRework.TryGet(id, out HeroSignature _))
                return false;
            bool original = OriginalActionName(id, AbilityAction.Secondary).Length > 0;
            return action == AbilityAction.Secondary && !original || action == AbilityAction.Special && original && SpecialName(id).Length == 0;
        }

        internal static string SignatureDescription(Ability id)
        {
            // Imperator, Trazyn and Yarrick still get a description even without a signature slot,
            // because their main or muster action casts the signature (see CastMain and
            // PerformAction). DarkKing is always excluded.
            if (id == Ability.DarkKing || !(SignatureOn(id, AbilityAction.Secondary)
                || SignatureOn(id, AbilityAction.Special)
                || id == Ability.Imperator || id == Ability.Trazyn || id == Ability.Yarrick)
                || !HeroRework.TryGet(id, out HeroSignature signature))
                return "";
            // Abaddon uses a fixed text in place of the rework details. Every other hero gets the
            // rework details plus any extra divine sentence. The leading newline lets the caller
            // append this to an existing description.
            return "\n" + signature.Skill + " — " + (id == Ability.Abaddon
                ? "Цепи по обе стороны от отмеченной точки отбрасывают врагов, наносят 22 базового урона и на 2,1 с ослабляют их лечение."
                : signature.SkillDetails + DivineSignatureDetail(id));
        }

        /// <summary>
        /// Adds one extra sentence for Imperator, Khorne and VoidDragon, and an empty string for
        /// every other hero.
        /// </summary>
        private static string DivineSignatureDetail(Ability id)
        {
            if (id == Ability.Imperator) return " Через 0,65 с дополнительный импульс наносит 13 урона в радиусе 3,15.";
            if (id == Ability.Khorne) return " В конце рывка ударная волна наносит 10 урона в радиусе 2,45.";
            return id == Ability.VoidDragon ? " При создании призма сразу притягивает до трёх противников в радиусе 2,8." : "";
        }

        private static string OriginalActionName(Ability id, AbilityAction action)
        {
            // Heroes without a rule have no original abilities, so every slot comes back empty.
            if (!HeroRules.TryGet(id, out HeroRule rule)) return "";
            // Summoning heroes show their ally ability on Main. Their rule label moves to
            // Secondary instead (see below).
            if (action == AbilityAction.Primary) return MainSummons(id) ? AllyAbilityName(id) : rule.Label;
            // For gods, the ultimate appears only while DivineDraft.Ultimates is on. Other heroes
            // look up the BattleSystems.Ultimates table and get an empty name if they have no
            // entry.
            if (action == AbilityAction.Ultimate) return DivineDraft.IsGod(id)
                ? (DivineDraft.Ultimates ? DivineUltimateName(id) : "")
                : BattleSystems.Ultimates.TryGetValue(id, out Ultimate ultimate) ? ultimate.Name : "";
            if (action == AbilityAction.Special) return SpecialName(id);
            // Secondary has a fixed name for each hero. Any hero not listed here has no original
            // secondary, which lets SignatureOn put the signature skill in that slot.
            return action != AbilityAction.Secondary ? "" : id == Ability.Yarrick || id == Ability.Cawl || id == Ability.Swarmlord ? rule.Label
                : id == Ability.Trazyn || id == Ability.Shadowsun ? AllyAbilityName(id)
                : id == Ability.Cegorach || id == Ability.Deceiver ? "Обмен с иллюзией"
                : id == Ability.Malcador ? "Разряд заточения"
                : id == Ability.Sanguinius ? "Копьё Телесто"
                : id == Ability.Lucius ? "Кнут мучений"
                : id == Ability.Mortarion ? "Безмолвие"
                : id == Ability.Nurgle ? "Дыхание Великой Чумы"
                : id == Ability.Magnus ? "Рука Варпа"
                : id == Ability.Ghazghkull ? "Ударная волна"
                : id == Ability.Angron || id == Ability.Khorne ? "Разрушительный рывок"
                : id == Ability.Imperator ? "Меч Императора"
                : id == Ability.Slaanesh ? "Звуковой разрез"
                : id == Ability.VoidDragon ? "Копьё живого металла"
                : id == Ability.Nightbringer ? "Фазовый переход"
                : id == Ability.Khaine ? "Пылающий разрез"
                : id == Ability.Ynnead ? "Волна душ"
                : id == Ability.Tzeentch ? "Шаг сквозь пространство" : "";
        }

        /// <summary>
        /// These three heroes summon allies with Main, so their own rule cooldown shows on
        /// Secondary in ActionRemaining.
        /// </summary>
        private static bool MainSummons(Ability id)
        {
            return id == Ability.Yarrick || id == Ability.Swarmlord || id == Ability.Cawl;
        }

        /// <summary>
        /// Mirrors the branch order of PerformAction, so the timer shown for a slot belongs to the
        /// action that slot really fires. Each ready time is turned into seconds left and clamped
        /// at zero. For example, ready at 12.5 with Now at 10 gives 2.5, and a ready time already
        /// passed gives 0.
        /// </summary>
        internal float ActionRemaining(Ability id, AbilityAction action)
        {
            if (WarHero(id) && action != AbilityAction.Hero) return WarAvailability(id, action).Wait;
            if (id == Ability.DarkAgeHumanity && action != AbilityAction.Hero)
                return TechnologyRemaining(action);
            // Evolution has a timer only for DarkKing. For every other hero it reports ready at
            // once.
            if (action == AbilityAction.Evolution) return id == Ability.DarkKing ? DarkEvolution : 0f;
            if (id == Ability.DarkKing && action != AbilityAction.Hero) return DarkRemaining(action);
            if (id == Ability.HorusAscended && action == AbilityAction.Absolute)
                return Mathf.Max(0f, ascensionExtraReady - Now);
            // The ultimate runs on its charge, which Availability checks, and has no timer.
            if (action == AbilityAction.Ultimate) return 0f;
            if (action == AbilityAction.Primary) return MainSummons(id) ? AllyRemaining(id) : Cooldown(id);
            if (SignatureOn(id, action)) return Mathf.Max(0f, signatureReady[(int)id] - Now);
            if (action == AbilityAction.Special) return Mathf.Max(0f, specialReady[(int)id] - Now);
            // A summoning hero's Secondary slot runs on the rule cooldown that Main uses for other
            // heroes.
            if (MainSummons(id)) return Cooldown(id);
            return id == Ability.Trazyn || id == Ability.Shadowsun ? AllyRemaining(id) : Mathf.Max(0f, secondaryReady[(int)id] - Now);
        }

        /// <summary>
        /// Same five heroes and slot as the first repeat case in CanRepeatAction. Their secondary
        /// only works while their mode is running.
        /// </summary>
        internal static bool RequiresActive(Ability id, AbilityAction action)
        {
            return action == AbilityAction.Secondary && (id == Ability.Cegorach || id == Ability.Deceiver
                || id == Ability.Malcador || id == Ability.Tzeentch || id == Ability.Khorne);
        }

        internal bool CanRepeatAction(Ability id, AbilityAction action)
        {
            HeroRule rule;
            // Repeats exist only while this hero's own mode is active. A mode left over from
            // another hero gives false.
            if (active != id || !Active(out rule)) return false;
            if (action == AbilityAction.Secondary && (id == Ability.Cegorach || id == Ability.Deceiver
                || id == Ability.Malcador || id == Ability.Tzeentch || id == Ability.Khorne))
                return true;
            // Because && binds tighter than ||, the Khorne exclusion applies only to the GodDance
            // power. Flight and the other listed powers repeat for any hero.
            return action == AbilityAction.Primary && (rule.Flight || rule.Power == Power.Fate
                || rule.Power == Power.Dance || rule.Power == Power.GodDance && id != Ability.Khorne
                || rule.Power == Power.GodBlink || rule.Power == Power.Portal);
        }

        internal void PerformAction(AbilityAction action)
        {
            // A press does nothing unless the player is acting and not frozen. Reaching a new
            // point first clears the per-point state, then the hero choices and build stats are
            // refreshed before any readiness check.
            if (!Acting || Frozen) return;
            if (point != Plugin.Point) ResetState(true, false);
            Choices();
            ReadBuild();
            Ability id = Selected;
            // Availability gates every action in one place, so the branches below do not recheck
            // cooldowns, with the exception of CastMain.
            if (id == Ability.Count || !Availability(action).Ready) return;
            if (WarHero(id) && action != AbilityAction.Hero) { WarCast(id, action); return; }
            if (action == AbilityAction.Evolution)
            {
                if (id == Ability.DarkAgeHumanity) EvolveTechnology();
                if (id == Ability.DarkKing) EvolveDark();
                return;
            }
            if (id == Ability.DarkAgeHumanity && action != AbilityAction.Hero)
                { CastTechnology(action); return; }
            if (id == Ability.DarkKing && action != AbilityAction.Hero)
                { CastDark(action); return; }
            if (UseAscensionSkill(id, action)) return;
            // Absolute has an effect only through an ascension skill. Once UseAscensionSkill
            // declines, the press is dropped.
            if (action == AbilityAction.Absolute) return;
            if (SignatureOn(id, action)) { CastSignature(id); return; }
            if (action == AbilityAction.Hero)
            {
                // Hero switching needs at least two choices and has a 0.85 s lockout. It cycles
                // through the slots: with three choices, slot 2 goes to (2 + 1) % 3 = 0.
                if (choices.Count > 1 && Now >= switchReady) { switchReady = Now + 0.85f; SelectHero((slot + 1) % choices.Count); }
                return;
            }
            if (action == AbilityAction.Special) { CastSpecial(id); return; }
            // A divine ultimate is tried first. The regular ultimate is used only when it
            // declines.
            if (action == AbilityAction.Ultimate) { if (!DivineUltimate()) TryUltimate(); return; }
            if (action == AbilityAction.Secondary) { CastSecondary(id); return; }
            if (MainSummons(id))
            {
                // Only Yarrick adds the signature skill, and only when the muster succeeds.
                if (TryMuster(id) && id == Ability.Yarrick) CastSignature(id);
                return;
            }
            HeroRule rule;
            if (CanRepeatAction(id, action) && Active(out rule))
            {
                // Age and eternal repeats use up the press on their own and skip the mode end
                // below.
                if (RepeatAge(rule) || RepeatEternal(rule)) return;
                // Sanguinius gets a bladed repeat once developed and aiming clearly downward (aim
                // y below -0.35). Any other aim falls through to the usual mode end.
                bool bladedRepeat = id == Ability.Sanguinius && Developed(id) && Aim.y < -0.35f;
                if (rule.Power == Power.Dive || bladedRepeat)
                {
                    Vector2 axis = bladedRepeat ? Aim : Vector2.down;
                    // The drop goes 6 units along the axis, and the bladed version adds the
                    // development bonus. If a wall is in the way, the landing is raised 0.8 above
                    // the hit point so the player does not end up inside the wall.
                    Vector2 target = (Vector2)transform.position + axis * (6f + (bladedRepeat ? DevelopmentBonus(id) : 0f));
                    RaycastHit2D hit = Combat.FindWall(transform.position, target);
                    Vector2 start = transform.position;
                    // The beam covers only the distance actually travelled. No beam fires if Move
                    // fails.
                    if (Move(hit.collider ? (Vector2)hit.point + Vector2.up * 0.8f : target))
                        Beam(id, start, axis, Vector2.Distance(start, transform.position), 1.15f, bladedRepeat ? 27f : rule.Damage, 8f, Affliction.Bleed, 1.3f, 4f);
                }
                // Fate returns to the stored anchor and heals back the health lost since the save,
                // capped at 28% of Max. For example, saved 80, current 50 and Max 100 gives a gap
                // of 30, capped to 28. If health is now above the saved value the clamp gives 0.
                if (rule.Power == Power.Fate) { Move(anchor); Heal(Mathf.Clamp(saveHealth - Player.data.health, 0f, Max * 0.28f)); }
                // Every repeat that reaches this line ends the mode, so each activation allows
                // only one repeat of this kind.
                EndMode(true);
                return;
            }
            CastMain(id);
        }

        private void CastMain(Ability id)
        {
            HeroRule rule;
            // Unlike the other actions, Main checks its own cooldown. Main is also refused while
            // any mode is active, since a running mode turns Main into a repeat. The cooldown is
            // set only after Cast succeeds, so a failed cast costs nothing.
            if (Cooldown(id) > 0f || Active(out _) || !HeroRules.TryGet(id, out rule)
                || !Cast(id, Improved(id, rule))) return;
            // The base cooldown is changed by relics first and by power profiles second.
            ready[(int)id] = Now + PowerProfiles.Cooldown(RelicCooldown(id, rule.Cooldown));
            if (id == Ability.Imperator || id == Ability.Trazyn) CastSignature(id);
            CrusadeCast(id);
            if (id == Ability.Guilliman) RallyGuilliman();
            HeroVisuals.Emit(id, transform.position, (Vector2)transform.position + Aim, 1, 0.28f);
        }

        /// <summary>
        /// Text for each hero that has a follow-up. The empty default means the hero arms no
        /// follow-up.
        /// </summary>
        internal static string FollowDescription(Ability id)
        {
            switch (id)
            {
                case Ability.Cain: return "План отступления · 3 с. Блок возвращает к исходной позиции, если она свободна. Выстрел вместо возврата прикрывает отход огнём с прежнего места.";
                case Ability.Snikrot: return "Нож в темноте · за 3 с следующий выстрел вызывает встречный бросок из точки исчезновения. Блок сохраняет засаду.";
                case Ability.Ahriman: return "Печать лабиринта · два следующих выстрела за 3 с посылают руну к ловушке. Блок разряжает остаток из самой печати по прицелу.";
                case Ability.Shadowseer: return "Пелена страха · за 3 с блок создаёт приманку в тумане и запускает оттуда осколок в ближайшего видимого врага.";
                case Ability.Lelith: return "Кровавый пируэт · до трёх выстрелов за 3 с добавляют клинки попеременно слева и справа. Блок завершает серию одновременным броском оставшихся клинков.";
                case Ability.Ghazghkull: return "После ударной волны блок в течение 3 с даёт рывок по прицелу с ударом. Без блока первый выстрел добавляет два боковых осколка.";
                case Ability.Slaanesh: return "Разрез ставит метку на выбранной цели. За 3 с следующий выстрел вызывает до трёх атак с флангов по числу меток.";
                case Ability.Nightbringer: return "После скачка в течение 3 с выстрел посылает косу из точки отбытия к текущей позиции. Блок вместо этого посылает её обратно.";
                case Ability.VoidDragon: return "Копьё оставляет магнитный узел на 3 с. Два следующих выстрела вызывают огонь из узла по прицелу. Блок разряжает остаток в сторону владельца.";
                default: return "";
            }
        }

        /// <summary>
        /// A follow-up can be used only while shots remain and the 3 s window is open. The selected
        /// hero must still be the one that armed it and still be owned.
        /// </summary>
        private bool FollowReady { get { return Acting && !Frozen && followShots > 0 && Now < followUntil && Selected == followHero && Has(followHero); } }
        internal string FollowHint
        {
            // The last branch is used for VoidDragon and for any hero not listed. The time suffix
            // shows the seconds left to one decimal, so followUntil 13.0 with Now 11.3 shows 1.7.
            get { return FollowReady ? (followHero == Ability.Cain ? "Блок для возврата" : followHero == Ability.Snikrot ? "Выстрел из засады" : followHero == Ability.Shadowseer ? "Блок для приманки" : followHero == Ability.Ahriman ? $"Руны ×{followShots}" : followHero == Ability.Lelith ? $"Клинки ×{followShots}" : followHero == Ability.Ghazghkull ? "Залп / блок для рывка" : followHero == Ability.Slaanesh ? "Выстрел по меткам" : followHero == Ability.Nightbringer ? "Коса / блок для возврата" : $"Узел ×{followShots} / блок") + $" · {followUntil - Now:0.0} с" : ""; }
        }
        /// <summary>
        /// Bends a rune's path toward the Ahriman seal when the straight path from "from" to "to"
        /// passes within 1.2 units of it. Unlike FollowReady, it does not look at followShots or
        /// Acting.
        /// </summary>
        internal bool RuneRedirect(Vector2 from, Vector2 to, out Vector2 course)
        {
            course = Vector2.zero;
            if (followHero != Ability.Ahriman || Selected != followHero || Now >= followUntil || !Has(followHero)) return false;
            Vector2 axis = to - from;
            // Projects the seal onto the segment, clamped to its ends. For example, from (0,0), to
            // (4,0) and seal (2,1) give along = 8/16 = 0.5, so the closest point is (2,0). The
            // 0.0001 floor avoids dividing by zero when from equals to.
            float along = Mathf.Clamp01(Vector2.Dot(followOrigin - from, axis) / Mathf.Max(0.0001f, axis.sqrMagnitude));
            // 1.44 is the squared 1.2-unit distance limit. The seal at (2,1) is 1 unit off, so
            // that rune redirects unless a wall blocks the line to the seal.
            if ((followOrigin - from - axis * along).sqrMagnitude >= 1.44f || Combat.FindWall(from, followOrigin).collider) return false;
            // The new course points at a spot 4 units past the seal along the aim. A zero-length
            // course fails the final check and gives false.
            course = (followOrigin + Aim * 4f - from).normalized;
            return course.sqrMagnitude > 0.9f;
        }
        /// <summary>
        /// Arming overwrites any follow-up already running, including one from another hero. The
        /// window is always 3 s.
        /// </summary>
        private void ArmFollow(Ability id, Vector2 origin, int count = 1) { followHero = id; followOrigin = origin; followUntil = Now + 3f; followShots = count; }

        internal void FollowAttack(bool block)
        {
            // Slaanesh's follow-up responds only to shots. Snikrot's block returns below without
            // using the follow-up, so the ambush stays armed.
            if (!FollowReady || block && followHero == Ability.Slaanesh) return;
            Vector2 origin = transform.position;
            Ability id = followHero;
            if (id == Ability.Snikrot && block) return;
            if (id == Ability.Cain && block)
            {
                // If no free landing is found within 14 units of the saved spot, the follow-up
                // stays armed for another try.
                if (!TryLanding(Player, origin, followOrigin, 14f, out Vector2 landing)) return;
                followShots = 0;
                TeleportTo(landing);
                HeroVisuals.Emit(id, origin, landing, 1, 0.28f);
                return;
            }
            if (id == Ability.Shadowseer)
            {
                if (!block) return;
                Player target = null;
                // The search starts at 64, the squared distance of 8 units. The nearest visible
                // candidate around the decoy point wins. With no target, the follow-up stays
                // armed.
                float best = 64f;
                foreach (Player candidate in Combat.Nearby(Player, followOrigin, 7f))
                {
                    float dist = ((Vector2)candidate.transform.position - followOrigin).sqrMagnitude;
                    if (dist < best && Combat.Visible(followOrigin, candidate)) { target = candidate; best = dist; }
                }
                if (!target) return;
                followShots = 0;
                Vector2 axis = (Vector2)target.transform.position - followOrigin;
                // The visual is drawn 2 units behind the decoy, away from the target. The shard
                // itself fires from the decoy point toward the target.
                HeroVisuals.Emit(id, followOrigin, followOrigin - axis.normalized * 2f, 17, 0.4f);
                Echo(followOrigin, axis, 18f);
                return;
            }
            if (id == Ability.Slaanesh)
            {
                Player target = null;
                // Of the marked, living, visible enemies within 10 units, the one closest to the
                // aim direction wins. Starting at -1 rejects only a target exactly behind. The
                // winner's stack count sets how many flank attacks follow.
                float best = -1f;
                int inscribed = 0;
                foreach (KeyValuePair<Player, (int Stacks, float Until, float Convulsion)> pair in resonance)
                {
                    Player candidate = pair.Key;
                    if (pair.Value.Until <= Now || !Combat.Alive(candidate) || !Combat.Enemy(Player, candidate) || !Combat.Visible(origin, candidate)) continue;
                    Vector2 offset = (Vector2)candidate.transform.position - origin;
                    float dot = Vector2.Dot(offset.normalized, Aim);
                    if (dot <= best || offset.sqrMagnitude > 10f * 10f) continue;
                    target = candidate; best = dot; inscribed = pair.Value.Stacks;
                }
                if (!target) return;
                followShots = 0;
                Vector2 point = (Vector2)target.transform.position;
                Vector2 perpendicular = Vector2.Perpendicular((point - origin).normalized);
                for (int i = 0; i < inscribed; i++)
                {
                    // The first attack comes from one side of the line to the target, the second
                    // from the other side, and the third from behind the target relative to the
                    // aim. Each starts 2.3 units out. Any further stack reuses the second side.
                    Vector2 offset = ForwardPoint(point, i == 2 ? -Aim : perpendicular * (i == 0 ? 1f : -1f), 2.3f);
                    // A flank point behind a wall from the player is replaced by the player's own
                    // position, so the attack still fires.
                    if (Combat.FindWall(origin, offset).collider) offset = origin;
                    Echo(offset, point - offset, 12f);
                }
                return;
            }
            int count = followShots;
            // A block empties the follow-up at once. A shot spends one charge, and count keeps the
            // value from before the spend for the volleys below.
            followShots = block ? 0 : count - 1;
            if (id == Ability.Cain) Echo(followOrigin, Aim, 18f);
            else if (id == Ability.Snikrot)
            {
                Player target = AimTarget(origin, Aim, 10f, 1.8f);
                // Fires at the aimed target only if the ambush point can see it. Otherwise it
                // fires at a spot 3 units ahead of the player.
                Vector2 gap = target && Combat.Visible(followOrigin, target) ? (Vector2)target.transform.position : origin + Aim * 3f;
                Echo(followOrigin, gap - followOrigin, 20f);
            }
            else if (id == Ability.Ahriman)
            {
                // A shot sends one rune from the player toward the seal, or along the aim when
                // standing within 0.2 units of it. A block fires every remaining rune from the
                // seal, fanned 16° apart starting at the aim, so two runes go at 0° and 16°.
                if (!block) Echo(origin, (followOrigin - origin).sqrMagnitude > .04f ? followOrigin - origin : Aim, 14f);
                else for (int i = 0; i < count; i++) Echo(followOrigin, Quaternion.Euler(0, 0, i * 16) * Aim, 14f);
            }
            else if (id == Ability.Lelith)
            {
                // A shot throws one blade. A block throws all that remain, each 0.4 units farther
                // out. The side comes from the parity of the remaining count, so successive shots
                // alternate: 3 left throws to the +1 side, 2 left to the -1 side.
                for (int i = 0; i < (block ? count : 1); i++) { float side = (count - i) % 2 == 0 ? -1 : 1; Vector2 offset = ForwardPoint(origin, Vector2.Perpendicular(Aim) * side, 1.4f + i * .4f); Echo(offset, origin + Aim * 3f - offset, 12f); }
            }
            else if (id == Ability.Ghazghkull)
            {
            if (block)
            {
                // The dash reaches up to 3.8 units. Moves under 0.2 units are skipped, but the
                // strike still hits, with a length of the distance travelled plus 1.
                Vector2 landing = TravelPoint(origin, Aim, 3.8f);
                if ((landing - origin).sqrMagnitude > .04f) Move(landing);
                Beam(id, origin, Aim, (landing - origin).magnitude + 1f, 1.3f, 22f, 16f);
            }
            else for (int side = -1; side <= 1; side += 2) Echo(origin, Quaternion.Euler(0, 0, side * 16) * Aim, 18f);
            }
            else if (id == Ability.Nightbringer)
            {
                // A shot sends the scythe from the departure point toward the player. A block
                // reverses it, from the player back toward the departure point. Either falls back
                // to the aim when the two points nearly coincide.
                Vector2 from = block ? origin : followOrigin;
                Vector2 axis = block ? followOrigin - origin : origin - followOrigin;
                Echo(from, axis.sqrMagnitude > .04f ? axis : Aim, 20f);
            }
            else if (id == Ability.VoidDragon)
            {
                // A shot fires one bolt from the node along the aim. The charge was already spent
                // above.
                if (!block) { Echo(followOrigin, Aim, 20f); return; }
                Vector2 axis = origin - followOrigin; if (axis.sqrMagnitude < .04f) axis = Aim;
                // A block fans all remaining bolts toward the owner, 10° apart and centred on that
                // direction. For example, two bolts go at -5° and +5°.
                for (int i = 0; i < count; i++) Echo(followOrigin, Quaternion.Euler(0, 0, (i - (count - 1) * .5f) * 10f) * axis, 20f);
            }
        }
    }
}
