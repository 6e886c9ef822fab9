/*
 * Runs one player's combat abilities: ally squad summons, hero ascension passives and skills,
 * timed afflictions, and an ultimate charged by damage taken. TryMuster checks the gates, picks an
 * ally kind, creates the squad slot by slot and starts a cooldown only if every slot succeeds.
 * UseAscensionSkill sends a hero and action to its effects, then stamps the result into one of
 * four ready-time stores. Passive fields such as throneSettle, shadeUntil, hunt and blessing are
 * written by ticks, skills and hit callbacks, and read by AscensionIncoming when damage arrives.
 * ChargeFromDamage fills ultimateCharge, and TryUltimate spends it, either all at once or by
 * opening a pulse sequence that UpdateUltimate advances.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using ModdingUtils.MonoBehaviours;
using ModdingUtils.RoundsEffects;
using UnboundLib;
using UnityEngine;

namespace CyroTix
{
    public sealed partial class CombatState : MonoBehaviour
    {
        /// <summary>
        /// Returns false with no recorded message when CanSummon rejects the card. Every later
        /// rejection records a spawn result first. The cooldown is stamped only at the end, so a
        /// failed or cancelled summon leaves the card ready.
        /// </summary>
        internal bool TryMuster(Ability id)
        {
            if (!CanSummon(id)) return false;
            string block;
            // These checks are combined so one branch can report the first failing condition, in
            // the order: combat, stasis, card ownership, cooldown.
            if (!Acting || Frozen || !Has(id) || Now < musterReady[(int)id])
            {
                // The cooldown reason shows the remaining time from AllyRemaining with one decimal
                // place.
                block = !Acting ? "нет активного боя" : Frozen ? "владелец в стазисе" : !Has(id) ? "нет карты призывателя" : Now < musterReady[(int)id] ? string.Format("откат {0:0.0} с", AllyRemaining(id)) : "отряд этой карты уже жив";
                RecordSpawn("Призыв отклонён · " + block + ".");
                Plugin.TraceSummon(LastSpawnResult);
                return false;
            }
            // The capacity is read before the limit check because the four-ally cap is tested
            // against the whole new squad.
            int size = AllyCapacity(id);
            // Any living ally from this summoner blocks a new squad, whatever the squad's size.
            if (BattleAlly.Inspect(Player).Where(ally => ally.Summoner == id).ToArray().Length > 0)
            {
                RecordSpawn("Призыв отклонён · отряд этой карты ещё жив.");
                return false;
            }
            // The cap counts the new squad plus every current ally. For example, a squad of 3 with
            // 2 allies alive gives 5 and is refused, while 3 with 1 alive gives 4 and is allowed.
            if (size + BattleAlly.Count(Player) > 4)
            {
                RecordSpawn("Призыв отклонён · отряд не помещается в лимит четырёх союзников.");
                Plugin.TraceSummon(LastSpawnResult);
                return false;
            }
            AllyKind kind;
            // Random.Range with integer bounds excludes the upper bound, so (0, 2) gives an even
            // split between two kinds. The Trazyn branch casts 3 to 6 to AllyKind, so it depends
            // on the enum's numeric order.
            if (id == Ability.Yarrick) kind = UnityEngine.Random.Range(0, 2) == 0 ? AllyKind.Krieg : AllyKind.Cadian;
            else if (id == Ability.Swarmlord) kind = AllyKind.Gaunt;
            else if (id == Ability.Trazyn) kind = (AllyKind)UnityEngine.Random.Range(3, 7);
            else if (id == Ability.Shadowsun) kind = AllyKind.GunDrone;
            else kind = AllyKind.Kastelan;
            // Allies created earlier in this call are kept here, so a failure on a later slot can
            // cancel them.
            List<BattleAlly> spawned = new List<BattleAlly>(size);
            for (int slot = 0; slot < size; slot++)
            {
                BattleAlly ally;
                // If creation throws, earlier slots are cancelled. The player sees the base
                // exception message, and the trace gets the full exception text.
                try { ally = BattleAlly.Create(Player, id, kind, slot); }
                catch (Exception defect)
                {
                    foreach (BattleAlly made in spawned) made.CancelSpawn();
                    RecordSpawn("Ошибка создания союзника · " + defect.GetBaseException().Message);
                    Plugin.TraceSummon(defect.ToString());
                    return false;
                }
                // Unity's boolean check on the returned ally treats a missing result as having no
                // safe position for this slot. The message numbers slots from 1.
                if (!ally)
                {
                    foreach (BattleAlly made in spawned) made.CancelSpawn();
                    RecordSpawn(string.Format("Призыв отменён · для места {0} не найдено безопасной позиции.", slot + 1));
                    Plugin.TraceSummon(string.Format("отмена {0}: слот {1} без безопасного места; откат не начат", id, slot));
                    return false;
                }
                spawned.Add(ally);
            }
            Plugin.TraceSummon(string.Format("отряд {0}: {1} новых юнитов", id, spawned.Count));
            RecordSpawn(string.Format("Призыв завершён · {0} новых юнитов.", spawned.Count));
            // The cooldown starts only after every slot has spawned. Development and training
            // hooks run only on this success path.
            musterReady[(int)id] = Now + AllyCooldown(id);
            RecordDevelopment(id, DevelopmentTrigger.Recruit);
            TrainingCast(id);
            if (id == Ability.Trazyn) HeroVisuals.Emit(id, transform.position, (Vector2)transform.position + Vector2.right * 2.2f, 6, .8f);
            return true;
        }
        /// <summary>
        /// Clears this player's allies through BattleAlly.Clear, passing Ability.Count. It does
        /// nothing when the Player reference fails Unity's boolean check.
        /// </summary>
        void ResetAllies(bool newPoint)
        {
            if (Player) BattleAlly.Clear(Player, Ability.Count);
        }
        /// <summary>
        /// Zeroing every deadline makes each summon card pass the Now &lt; musterReady test once
        /// Now is non-negative.
        /// </summary>
        internal void ResetMusterCooldowns() { Array.Clear(musterReady, 0, musterReady.Length); }
        /// <summary>
        /// An empty string means the hero has no ascension skill for that action, and
        /// UseAscensionSkill rejects on exactly that. Guilliman has no Primary name, Malcador has
        /// only Special, and only HorusAscended names Absolute.
        /// </summary>
        internal static string AscensionActionName(Ability id, AbilityAction action)
        {
            if (id == Ability.Karamazov) return action == AbilityAction.Primary ? "Приговор" : action == AbilityAction.Secondary ? "Трон Правосудия" : action == AbilityAction.Special ? "Неумолимая воля" : "";
            if (id == Ability.Tiberos) return action == AbilityAction.Primary ? "Голод" : action == AbilityAction.Secondary ? "Жажда" : action == AbilityAction.Special ? "Безмолвный охотник" : "";
            if (id == Ability.Belakor) return action == AbilityAction.Primary ? "Клинок Теней" : action == AbilityAction.Secondary ? "Тьма без имени" : action == AbilityAction.Special ? "Шаг сквозь тень" : "";
            if (id == Ability.HorusAscended) return action == AbilityAction.Primary ? "Ярость Кхорна" : action == AbilityAction.Secondary ? "Благословение Нургла" : action == AbilityAction.Special ? "Промысел Тзинча" : action == AbilityAction.Absolute ? "Совершенство Слаанеш" : "";
            if (id == Ability.Guilliman) return action == AbilityAction.Secondary ? "Меч Императора" : action == AbilityAction.Special ? "Броня Судьбы" : "";
            if (id == Ability.Malcador) return action == AbilityAction.Special ? "Печать Сигиллита" : "";
            return "";
        }
        /// <summary>
        /// Returns display text for each ascended hero, or an empty string for any other hero.
        /// </summary>
        internal static string AscensionDetails(Ability id)
        {
            if (id == Ability.Karamazov) return "Покой укрепляет Трон за 2 с: до 24% сопротивления. Q: тяжёлый залп, при укреплении второй удар. E: укрепляет Трон и перехватывает до 10 пуль 3 с. F: щит 22% макс. ОЗ на 3 с и ответный удар. R: три размеченных термических удара.";
            if (id == Ability.Tiberos) return "Удары вблизи дают до трёх зарядов на 4 с. Q: прямой разрез. E: встречные разрезы и лечение за заряды. F: безопасный рывок по прицелу и разрез вдоль пути. R: рывок, серия двусторонних ударов и финальный разрез. С Arcana 1.9.6 в локальной игре блок запускает волну Колесницы раз в 5 с.";
            if (id == Ability.Belakor) return "Теневой шаг оставляет отпечаток на 3 с и ослабляет один входящий удар. Q: варп-разрез от героя и отпечатка. E: поле притяжения, отклоняющее пули. F: безопасный теневой шаг. R: теневой перенос и атаки из трёх точек.";
            if (id == Ability.HorusAscended) return "Q: ближние удары и кровотечение. E: лечение, щит и чумной очаг. F: поле перехвата и варп-метки. T: мгновенное перемещение и серия быстрых ударов. Выстрелы наследуют последнее благословение. R проводит все четыре стадии и заключительный удар.";
            if (id == Ability.Celestine) return "После первого штатного возрождения во время боя получает на 3 с щит в 12% максимального здоровья (до 28 ОЗ).";
            if (id == Ability.Malcador) return "Q дополнительно ослабляет оружие врагов на линии. E высвобождает захваченную энергию. F защищает психической печатью и выпускает ответный разрез. R перехватывает снаряды, защищает и замыкает заточение направленными ударами.";
            if (id == Ability.Guilliman) return "Q сохраняет Кодекс Астартес. В Arms Race при отставании по раундам первое применение Q за очко добавляет щит на 4 с до 15% максимального здоровья (не более 60 ОЗ). E обжигает цель Мечом Императора и подкрепляет огонь Кодекса. F создаёт щит Брони Судьбы на 36% максимального здоровья. R сочетает щит, направленный многоэтапный удар и поддержку оружия.";
            return "";
        }
        /// <summary>
        /// Called per tick for passive ascension effects. On a hero change, the position sample and
        /// the throne progress restart, so movement from the previous hero is not counted.
        /// </summary>
        void TickAscension()
        {
            Ability id = Selected;
            Vector2 here = transform.position;
            if (sampleHero != id)
            {
                sampleHero = id;
                travelSample = here;
                throneSettle = 0f;
            }
            if (id == Ability.Karamazov)
            {
                // The hero counts as still when the per-frame movement is within 0.01 +
                // 0.6·deltaTime. At a deltaTime of 0.02, that allows about 0.022 units.
                // throneSettle stays within 0 to 1. It rises fully over (2 − bonus) seconds and
                // drops fully over 0.45 seconds, so with bonus 0 it takes 2 s of standing still to
                // reach 1.
                bool steady = (here - travelSample).sqrMagnitude <= Mathf.Pow(.01f + Time.deltaTime * .6f, 2f);
                travelSample = here;
                throneSettle = Mathf.MoveTowards(throneSettle, steady ? 1f : 0f, Time.deltaTime / (steady ? (2f - DevelopmentBonus(id)) : .45f));
            }
            // For Nurgle, travelSample moves only when a trail drop is attempted, so movement adds
            // up across frames until it passes 0.85 units. The early returns end the method, which
            // is safe only because this block is the last one.
            if (id == Ability.Nurgle && Now >= nextNurgleTrail)
            {
                float moved = (here - travelSample).sqrMagnitude;
                if (moved < .85f * .85f) return;
                Vector2 from = travelSample;
                travelSample = here;
                nextNurgleTrail = Now + .45f;
                // A jump of more than 5 units still resets the sample and the 0.45 s timer, but
                // places no zone.
                if (moved > 5f * 5f) return;
                // The ray is cast 4 units straight down from the previous sample. The zone sits
                // 0.18 units off the hit surface along its normal.
                RaycastHit2D wall = Combat.FindWall(from, from + Vector2.down * 4f);
                if (wall.collider) PoisonZone(id, wall.point + wall.normal * .18f, 9f, 1.4f, 1.65f);
            }
        }
        /// <summary>
        /// Setting lastBlessing to -1 makes the first HorusAscended cast count as a stage change
        /// for ChargeAge. The cooldowns flag clears only the shared Absolute timer.
        /// </summary>
        void ResetAscension(bool cooldowns)
        {
            sampleHero = Ability.Count;
            throneSettle = shadeUntil = huntUntil = nextNurgleTrail = nextAscensionImpact = nextVowHeal = 0f;
            hunt = 0; blessing = 0; lastBlessing = -1;
            if (cooldowns) ascensionExtraReady = 0f;
        }
        /// <summary>
        /// Adjusts damage before it is applied, and leaves zero damage unchanged. Karamazov's cut
        /// scales with settle: at 1 it gives ×0.76, and at 0.5 it gives ×0.88. Below 0.25 there is
        /// no cut.
        /// </summary>
        Vector2 AscensionIncoming(Vector2 damage)
        {
            if (damage.sqrMagnitude <= 0f) return damage;
            if (Selected == Ability.Karamazov && throneSettle >= .25f) { RecordDevelopment(Selected, DevelopmentTrigger.Guard); return damage * (1f - .24f * throneSettle); }
            // Belakor gets one 31% cut per shadow window. Copying shadeUntil into huntUntil blocks
            // further cuts until that window ends.
            if (Selected == Ability.Belakor && shadeUntil > Now && huntUntil <= Now) { huntUntil = shadeUntil; return damage * .69f; }
            // HorusAscended in stage 1 heals at most once every 3 s. The heal is min(4.5% of max,
            // 30% of the hit), so with a max of 100 and a hit of 20 the heal is min(4.5, 6) = 4.5,
            // and the hit becomes 17.6.
            if (Selected == Ability.HorusAscended && blessing == 1 && Now >= nextVowHeal)
            {
                nextVowHeal = Now + 3f;
                Heal(Mathf.Min(Max * .045f, damage.magnitude * .3f));
                return damage * .88f;
            }
            return damage;
        }
        /// <summary>
        /// The shield value only grows, but the hero tag and expiry are replaced each time. A
        /// later, shorter ward therefore shortens the expiry of a larger earlier shield.
        /// </summary>
        void AscensionWard(Ability id, float fraction, float duration)
        {
            signatureShield = Mathf.Max(signatureShield, Max * fraction);
            signatureShieldHero = id;
            signatureShieldUntil = Now + duration;
            HeroVisuals.Attach(id, Player, 44, duration);
        }
        /// <summary>
        /// Returns false only when the action has no name. If movement or a blink fails, the method
        /// returns true early, which skips the cooldown and CrusadeCast.
        /// </summary>
        bool UseAscensionSkill(Ability id, AbilityAction action)
        {
            if (AscensionActionName(id, action).Length == 0) return false;
            Vector2 here = transform.position, aim = Aim;
            float cooldown;
            if (id == Ability.Karamazov)
            {
                if (action == AbilityAction.Primary)
                {
                    Beam(id, here, aim, 16f, .95f, 29f, 13f, Affliction.Burn, 1.4f, 6f);
                    // The follow-up volley needs the throne at least 80% settled when the skill is
                    // cast.
                    if (throneSettle >= .8f) Schedule(id, .28f, here, aim, 16f, 23f);
                    cooldown = 8f;
                }
                else if (action == AbilityAction.Secondary)
                {
                    // Forcing the throne fully settled also gives AscensionIncoming the full 24%
                    // cut at once.
                    throneSettle = 1f;
                    Field(id, Power.GodPrison, here, 3f, 3.4f);
                    cooldown = 11f;
                }
                else
                {
                    // The final else covers Karamazov's Special, because the name gate has already
                    // rejected his Absolute.
                    AscensionWard(id, .22f, 3f);
                    Schedule(id, .45f, here, aim, 7f, 26f);
                    cooldown = 11f;
                }
            }
            else if (id == Ability.Tiberos)
            {
                if (action == AbilityAction.Primary)
                {
                    // A hunt charge is gained only when the beam reports at least one hit.
                    if (Beam(id, here, aim, 6f, 1.35f, 36f, 8f, Affliction.Bleed, 1.5f, 7f) > 0) GainHunt();
                    cooldown = 7f;
                }
                else if (action == AbilityAction.Secondary)
                {
                    // Charges count only while the hunt window is open, and they are cleared
                    // either way. With 3 charges and bonus 0, the skill fires 5 slashes. With a
                    // target in line it also heals 3 × 3.2% = 9.6% of max.
                    int spent = huntUntil > Now ? hunt : 0;
                    hunt = 0;
                    CrossSlashes(id, here, aim, 2 + spent + (int)DevelopmentBonus(id), 20f);
                    if (spent > 0 && AimTarget(here, aim, 8f, 2.2f)) Heal(Max * .032f * spent);
                    cooldown = 8f;
                }
                else
                {
                    // The beam starts from the position before the dash and reaches 1.6 units past
                    // the landing point.
                    Vector2 goal = TravelPoint(here, aim, 16f);
                    if (!Move(goal)) return true;
                    Beam(id, here, aim, Vector2.Distance(here, goal) + 1.6f, 1.1f, 28f, 8f);
                    cooldown = 9f;
                }
            }
            else if (id == Ability.Belakor)
            {
                if (action == AbilityAction.Primary)
                {
                    Beam(id, here, aim, 11f, 1.45f, 36f, 6f, Affliction.Warp, 1.8f);
                    // While the shadow is active, a second delayed strike fires from the saved
                    // shadow position.
                    if (shadeUntil > Now) Schedule(id, .27f, shadowOrigin, aim, 11f, 20f);
                    cooldown = 7f;
                }
                else if (action == AbilityAction.Secondary)
                {
                    Field(id, Power.GodGravity, AimPoint(here, 18f), 3.4f, 4.5f, 24f);
                    cooldown = 9f;
                }
                else
                {
                    Vector2 arrival;
                    // The shadow is left at the departure point, and the delayed strike also
                    // starts there, not at the arrival point.
                    if (!BlinkToCursor(id, 21f, out arrival)) return true;
                    LeaveShadow(here);
                    Schedule(id, .4f, here, aim, 9f, 21f);
                    cooldown = 10f;
                }
            }
            else if (id == Ability.HorusAscended)
            {
                if (!CastHorusSkill(action, here, aim)) return true;
                // Secondary costs 12 s, Primary 7 s, and Special and Absolute 10 s, before
                // PowerProfiles scaling.
                cooldown = action == AbilityAction.Secondary ? 12f : action == AbilityAction.Primary ? 7f : 10f;
            }
            else if (id == Ability.Guilliman)
            {
                if (action == AbilityAction.Secondary)
                {
                    // Charges are added only when the beam hits and this hero's mode is the active
                    // one. They go up by 2 and are capped at 5.
                    if (Beam(id, here, aim, 12f, 1.35f, 38f, 9f, Affliction.Burn, 2f, 7f) > 0 && active == id) charges = Mathf.Min(5, charges + 2);
                    cooldown = 7f;
                }
                else
                {
                    AscensionWard(id, .36f, 4f);
                    Schedule(id, .44f, here, aim, 10f, 28f);
                    cooldown = 10f;
                }
            }
            else
            {
                AscensionWard(id, .26f, 3.8f);
                Schedule(id, .7f, here, aim, 13f, 24f);
                cooldown = 10f;
            }
            // The base cooldown is scaled by PowerProfiles. Absolute uses the single shared
            // ascensionExtraReady rather than a per-hero store.
            float until = Now + PowerProfiles.Cooldown(cooldown);
            if (action == AbilityAction.Primary) ready[(int)id] = until;
            else if (action == AbilityAction.Secondary) secondaryReady[(int)id] = until;
            else if (action == AbilityAction.Special) specialReady[(int)id] = until;
            else ascensionExtraReady = until;
            CrusadeCast(id);
            return true;
        }
        /// <summary>
        /// Origins alternate sides with a growing offset: +1.2, −1.38, +1.56, and so on. Each
        /// direction equals (here + aim·5) − origin, so every slash aims at that one point. Delays
        /// rise from 0.14 s in 0.12 s steps.
        /// </summary>
        void CrossSlashes(Ability id, Vector2 here, Vector2 aim, int count, float damage)
        {
            Vector2 side = Vector2.Perpendicular(aim);
            for (int index = 0; index < count; index++)
            {
                float offset = (index % 2 == 0 ? 1f : -1f) * (1.2f + .18f * index);
                Vector2 origin = here + side * offset;
                Vector2 direction = (aim * 5f - side * offset).normalized;
                HeroVisuals.Emit(id, origin, ForwardPoint(origin, direction, 8f), 16, .35f + .12f * index);
                Schedule(id, .14f + index * .12f, origin, direction, 8.5f, damage);
            }
        }
        /// <summary>
        /// Stacks restart at 1 if the window has expired and are capped at 3. Each gain refreshes
        /// the 4 s window.
        /// </summary>
        void GainHunt()
        {
            hunt = Mathf.Min(3, (huntUntil > Now ? hunt : 0) + 1);
            huntUntil = Now + 4f;
        }
        /// <summary>
        /// The shadow lasts 3 s plus Belakor's development bonus. The visual runs for the same
        /// length of time.
        /// </summary>
        void LeaveShadow(Vector2 here)
        {
            shadowOrigin = here;
            shadeUntil = Now + 3f + DevelopmentBonus(Ability.Belakor);
            HeroVisuals.Emit(Ability.Belakor, here, here + Vector2.up * 1.1f, 17, shadeUntil - Now);
        }
        /// <summary>
        /// Primary maps to stage 0, Secondary to 1, Special to 2 and Absolute to 3. Only a failed
        /// blink at stage 3 returns false. A change of stage calls ChargeAge(35), and the stored
        /// blessing then drives AscensionIncoming and AscensionImpact.
        /// </summary>
        bool CastHorusSkill(AbilityAction action, Vector2 here, Vector2 aim)
        {
            int stage = action == AbilityAction.Absolute ? 3 : action == AbilityAction.Secondary ? 1 : action == AbilityAction.Primary ? 0 : 2;
            if (stage == 0)
            {
                Vector2 goal = TravelPoint(here, aim, 9f);
                // The result of Move is ignored. The beam runs from the old position to 3 units
                // past the goal, and the follow-up strike uses the position after the move.
                Move(goal);
                Beam(Ability.HorusAscended, here, aim, Vector2.Distance(here, goal) + 3f, 1.55f, 51f, 14f, Affliction.Bleed, 2f, 9f);
                Schedule(Ability.HorusAscended, .32f, transform.position, aim, 7f, 34f);
            }
            else if (stage == 1)
            {
                Heal(Max * .18f);
                AscensionWard(Ability.HorusAscended, .15f, 3.2f);
                PoisonZone(Ability.HorusAscended, AimPoint(here, 9f), 12f, 3.1f, 3.2f);
            }
            else if (stage == 2)
            {
                Field(Ability.HorusAscended, Power.GodPrison, AimPoint(here, 13f), 3.6f, 4.1f);
                Beam(Ability.HorusAscended, here, aim, 14f, 1.55f, 31f, 4f, Affliction.Warp, 2.4f);
            }
            else
            {
                Vector2 arrival;
                if (!BlinkToCursor(Ability.HorusAscended, 22f, out arrival)) return false;
                CrossSlashes(Ability.HorusAscended, arrival, aim, 3, 29f);
            }
            if (stage != lastBlessing) ChargeAge(35f);
            lastBlessing = blessing = stage;
            return true;
        }
        /// <summary>
        /// One shared throttle limits the on-hit effects. A Tiberos hit more than 7 units away
        /// neither gains a charge nor resets the throttle.
        /// </summary>
        internal void AscensionImpact(Ability id, Player foe, Vector2 at, Vector2 axis)
        {
            if (id != Selected || !foe || Now < nextAscensionImpact) return;
            if (id == Ability.Tiberos && ((Vector2)transform.position - at).sqrMagnitude < 7f * 7f)
            {
                GainHunt();
                nextAscensionImpact = Now + .38f;
            }
            if (id == Ability.Belakor && shadeUntil > Now)
            {
                nextAscensionImpact = Now + .65f;
                Schedule(id, .25f, shadowOrigin, axis.normalized, 10f, 18f);
            }
            if (id != Ability.HorusAscended) return;
            nextAscensionImpact = Now + .42f;
            // After a reset, blessing is 0, so HorusAscended hits apply bleed until another stage
            // is cast.
            switch (blessing)
            {
                case 0: BattleSystems.Inflict(Player, foe, id, Affliction.Bleed, 1.6f, 8f); break;
                case 1: BattleSystems.Inflict(Player, foe, id, Affliction.Poison, 1.8f, 9f); break;
                case 2: BattleSystems.Inflict(Player, foe, id, Affliction.Warp, 1.6f, 0f); break;
                case 3:
                    BattleSystems.Inflict(Player, foe, id, Affliction.Shock, 1.3f, 0f);
                    Schedule(id, .22f, at - axis.normalized * 2f, axis.normalized, 5f, 16f);
                    break;
            }
        }
        /// <summary>
        /// Returns true when this hero's named ultimate has fired. Returns false for every other
        /// hero so that TryUltimate moves on to its next handler.
        /// </summary>
        bool AscensionNamedUltimate(Ability id, Vector2 here)
        {
            Vector2 aim = Aim;
            if (id == Ability.Karamazov)
            {
                throneSettle = 1f;
                // Three strikes land 4, 8 and 12 units ahead, after delays of 0.57, 0.79 and 1.01
                // s.
                for (int index = 1; index <= 3; index++)
                {
                    Vector2 origin = ForwardPoint(here, aim, index * 4f);
                    HeroVisuals.Emit(id, origin, origin + Vector2.right * 2.1f, 6, .35f + index * .22f);
                    Schedule(id, .35f + index * .22f, origin, aim, 2.1f, 40f, false);
                }
                return true;
            }
            if (id == Ability.Tiberos)
            {
                Vector2 goal = TravelPoint(here, aim, 14f);
                Beam(id, here, aim, Vector2.Distance(here, goal) + 1.2f, 1.25f, 29f, 10f);
                Move(goal);
                CrossSlashes(id, transform.position, aim, 5, 28f);
                Schedule(id, .95f, transform.position, aim, 10f, 46f);
                return true;
            }
            if (id == Ability.Belakor)
            {
                Vector2 arrival;
                // The blink result is ignored. Strikes come from the departure point and from 1.6
                // units on each side of wherever the hero ends up.
                BlinkToCursor(id, 21f, out arrival);
                LeaveShadow(here);
                Vector2 centre = transform.position;
                Field(id, Power.GodGravity, centre, 2.1f, 3.4f, 27f);
                for (int index = 0; index < 3; index++) Schedule(id, .3f + index * .23f, index == 0 ? here : centre + Vector2.Perpendicular(aim) * (index == 1 ? 1.6f : -1.6f), aim, 12f, 38f);
                return true;
            }
            if (id == Ability.Malcador)
            {
                Vector2 centre = AimPoint(here, 15f);
                AscensionWard(id, .21f, 3.9f);
                Field(id, Power.GodPrison, centre, 3.4f, 5.4f);
                for (int index = 0; index < 3; index++) Schedule(id, .6f + index * .7f, centre, aim, 12f, 38f);
                return true;
            }
            if (id == Ability.Guilliman)
            {
                AscensionWard(id, .31f, 4f);
                HeroRule rule;
                // A temporary mode is applied only when no hero rule is already active and a rule
                // exists for this hero.
                if (!Active(out rule) && HeroRules.TryGet(id, out rule)) Mode(id, rule, .22f, 4);
                Reload();
                Beam(id, here, aim, 12f, 1.6f, 46f, 10f, Affliction.Burn, 2.1f, 8f);
                CrossSlashes(id, here, aim, 3, 31f);
                return true;
            }
            return false;
        }
        /// <summary>
        /// Runs as a timeline: an immediate heal, zone, field and warp on up to four foes within 5
        /// units; a line strike at 0.48 s; four crossing strikes from 1.18 to 1.60 s; and finishers
        /// at 2.0 and 2.45 s. The Pantheon bond adds a small ward and two flanking strikes at 2.2
        /// and 2.36 s.
        /// </summary>
        void HorusUltimate(Vector2 here)
        {
            Vector2 aim = Aim;
            Vector2 centre = AimPoint(here, 13f);
            HeroVisuals.Emit(Ability.HorusAscended, here, centre, 16, .55f);
            Schedule(Ability.HorusAscended, .48f, here, aim, 17f, 58f);
            PoisonZone(Ability.HorusAscended, centre, 12f, 4f, 4.2f, .85f);
            Heal(Max * .22f);
            Field(Ability.HorusAscended, Power.GodPrison, centre, 3.7f, 5f);
            foreach (Player foe in Combat.Nearby(Player, centre, 5f).Take(4)) BattleSystems.Inflict(Player, foe, Ability.HorusAscended, Affliction.Warp, 2.6f);
            for (int index = 0; index < 4; index++)
            {
                Vector2 side = Vector2.Perpendicular(aim) * (index % 2 == 0 ? 1.5f : -1.5f);
                Schedule(Ability.HorusAscended, 1.18f + index * .14f, centre + side, (aim * 5f - side).normalized, 8.5f, 33f);
            }
            Schedule(Ability.HorusAscended, 2f, centre, aim, 15f, 76f);
            Schedule(Ability.HorusAscended, 2.45f, centre, aim, 4.5f, 57f, false);
            if (HasCrusadeBond(CrusadeBond.Pantheon))
            {
                AscensionWard(Ability.HorusAscended, .08f, 3f);
                Vector2 side = Vector2.Perpendicular(aim) * 2.35f;
                Schedule(Ability.HorusAscended, 2.2f, centre + side, (aim * 5f - side).normalized, 11f, 41f);
                Schedule(Ability.HorusAscended, 2.36f, centre - side, (aim * 5f + side).normalized, 11f, 41f);
            }
        }
        /// <summary>
        /// Works once per point, tracked through celestineWardPoint. The shield is min(28, 12% of
        /// max): a max of 200 gives 24, and a max of 300 gives 28.
        /// </summary>
        internal void CelestineAfterRevive()
        {
            if (!Acting || Selected != Ability.Celestine || celestineWardPoint == Plugin.Point) return;
            celestineWardPoint = Plugin.Point;
            CrusadeWard(Mathf.Min(28f, Max * .12f), 3f, Ability.Celestine);
            HeroVisuals.Attach(Ability.Celestine, Player, 44, 3f);
        }
        internal float UltimateCharge { get { return ultimateCharge; } }
        /// <summary>
        /// A status is active while its expiry is later than Now. The properties below turn single
        /// statuses into multipliers.
        /// </summary>
        internal bool Afflicted(Affliction status) { return statuses[(int)status].Until > Now; }
        internal float ShockRate
        {
            get
            {
                float rate = 1f;
                if (Afflicted(Affliction.Shock)) rate *= 1.28f;
                return rate;
            }
        }
        internal float WarpDamage
        {
            get
            {
                float rate = 1f;
                if (Afflicted(Affliction.Warp)) rate *= .78f;
                return rate;
            }
        }
        internal float HealingFactor
        {
            get
            {
                float rate = 1f;
                if (Afflicted(Affliction.Decay)) rate *= .55f;
                return rate;
            }
        }
        /// <summary>
        /// Yields Affliction indices lazily, so each index is tested against Now at the time of
        /// enumeration.
        /// </summary>
        internal IEnumerable<int> StatusIds()
        {
            for (int index = 0; index < statuses.Length; index++) if (statuses[index].Until > Now) yield return index;
        }
        /// <summary>
        /// A change of point resets state before the status is added. A hit that is equal or
        /// stronger takes over the source and damage. A weaker hit keeps the old source but can
        /// still extend the status.
        /// </summary>
        internal void AddAffliction(Player source, Ability id, Affliction status, float duration, float damage)
        {
            if (point != Plugin.Point) ResetState(true, false);
            ref TimedStatus slot = ref statuses[(int)status];
            float period = status == Affliction.Burn ? .33f : .55f;
            bool existing = slot.Until > Now;
            if (!existing || damage >= slot.Damage)
            {
                slot.Source = source;
                slot.Id = id;
                slot.Damage = damage;
            }
            // The first tick comes one period later: 0.33 s for Burn and 0.55 s for others.
            // Nurgle's poison ticks at once.
            if (!existing) slot.Tick = id == Ability.Nurgle && status == Affliction.Poison ? Now : Now + period;
            // Duration is never shortened. With 2 s left, a new 1 s application leaves 2 s.
            slot.Until = Mathf.Max(slot.Until, Now + duration);
        }
        void ResetExpansion()
        {
            Array.Clear(statuses, 0, statuses.Length);
            ultimateCharge = ultimateOpened = nextUltimatePulse = 0f;
            ultimatePulses = 0;
            ultimateId = Ability.Count;
        }
        /// <summary>
        /// Charge accrues only if some deck card has an ultimate. The gain is damage ÷ max × 0.55,
        /// capped at 0.14 per hit. With a max of 100, 20 damage gives 0.11, and 40 damage is capped
        /// at 0.14.
        /// </summary>
        internal void ChargeFromDamage(float damage)
        {
            if (!Acting || damage <= 0f) return;
            HashSet<Ability> local = deck;
            if (!local.Any(BattleSystems.Ultimates.ContainsKey)) return;
            ultimateCharge = Mathf.Clamp01(ultimateCharge + Mathf.Min(.14f, damage / Mathf.Max(1f, Max) * .55f));
        }
        /// <summary>
        /// Returns false only when the selected hero has no ultimate. Low charge or a running pulse
        /// sequence still returns true and spends nothing. Charge is cleared before dispatch, and
        /// the handlers are tried in order: named, primarch, Sanguinius, Mortarion/Magnus, then
        /// generic pulses.
        /// </summary>
        bool TryUltimate()
        {
            Ability id = Selected;
            Ultimate ultimate;
            if (id == Ability.Count || !BattleSystems.Ultimates.TryGetValue(id, out ultimate)) return false;
            if (ultimateCharge < .999f || ultimatePulses != 0) return true;
            Vector2 here = transform.position;
            ultimateCharge = 0f;
            if (AscensionNamedUltimate(id, here) || PrimarchUltimate(id, here)) return true;
            if (id == Ability.Sanguinius)
            {
                // The landing point is taken from the position before the upward hop and is stored
                // with a time 0.55 s ahead.
                Vector2 landing = ForwardPoint(here, Aim, 4f);
                Move(ForwardPoint(here, Vector2.up, 2.7f));
                angelLanding = landing;
                angelLandingAt = Now + .55f;
                HeroVisuals.Emit(id, landing, landing + Vector2.right * 4.3f, 6, .56f);
                return true;
            }
            if (id == Ability.Mortarion || id == Ability.Magnus)
            {
                for (int index = 1; index <= 4; index++)
                {
                    // Magnus lines up four delayed strikes along the aim at 2.6, 5.2, 7.8 and 10.4
                    // units. Mortarion rotates the aim by 90, 180, 270 and 360 degrees and drops
                    // four zones 3.5 units away.
                    Vector2 direction = id == Ability.Magnus ? Aim : (Vector2)(Quaternion.Euler(0, 0, index * 90) * Aim);
                    Vector2 at = ForwardPoint(here, direction, id == Ability.Magnus ? index * 2.6f : 3.5f);
                    HeroVisuals.Emit(id, at, at + Vector2.right * 2.4f, 6, index * .22f);
                    if (id == Ability.Magnus) Schedule(id, index * .22f, at, direction, 2.4f, 24f, false);
                    else PoisonZone(id, at, 7f, 2.7f, 4f, index * .16f);
                }
                return true;
            }
            // Bleed ultimates centre on the caster with one pulse. Other ultimates centre 12 units
            // toward the aim with five pulses.
            ultimateId = id;
            ultimateOpened = nextUltimatePulse = Now;
            bool selfOnly = ultimate.Effect == Affliction.Bleed;
            ultimateCenter = selfOnly ? (Vector2)transform.position : AimPoint(transform.position, 12f);
            ultimatePulses = selfOnly ? 1 : 5;
            HeroVisuals.Emit(id, transform.position, ultimateCenter, 1, .62f);
            HeroVisuals.Emit(id, ultimateCenter, ultimateCenter + Vector2.right * ultimate.Radius, 7 + (int)ultimate.Effect, selfOnly ? 1f : 4.3f);
            // nextUltimatePulse equals Now, so the first pulse fires within this call.
            UpdateUltimate();
            return true;
        }
        /// <summary>
        /// Pulses fire every 0.85 s, at 0, 0.85, 1.7, 2.55 and 3.4 s, which fits inside the 4.4 s
        /// limit. The sequence stops early if the card is lost.
        /// </summary>
        void UpdateUltimate()
        {
            if (ultimatePulses <= 0 || Now < nextUltimatePulse) return;
            if (!Has(ultimateId) || Now > ultimateOpened + 4.4f)
            {
                ultimatePulses = 0;
                return;
            }
            Ultimate rule = BattleSystems.Ultimates[ultimateId];
            // The poison radius grows with each pulse: ×0.64, 0.73, 0.82, 0.91, then 1.0.
            float radius = rule.Effect == Affliction.Poison ? rule.Radius * Mathf.Lerp(.64f, 1f, (5 - ultimatePulses) / 4f) : rule.Radius;
            bool selfOnly = rule.Effect == Affliction.Bleed;
            // Up to six foes are hit per pulse, and blocking foes are skipped. Bleed deals 6
            // damage, Burn, Poison and Decay deal 4, and other effects deal 0.
            foreach (Player foe in Combat.Nearby(Player, ultimateCenter, radius).Take(6))
            {
                if (foe.data.block.IsBlocking()) continue;
                float damage = selfOnly ? 6f : (rule.Effect == Affliction.Burn || rule.Effect == Affliction.Poison || rule.Effect == Affliction.Decay ? 4f : 0f);
                BattleSystems.Inflict(Player, foe, ultimateId, rule.Effect, selfOnly ? 2.4f : 1.2f, damage);
                if (rule.Effect == Affliction.Warp) Combat.Pull(Player, foe, ultimateCenter, 5f);
                Combat.Bonus(Player, foe, selfOnly ? 36f : 7f, ultimateId, selfOnly ? 13f : 0f);
                if (rule.Effect == Affliction.Shock) Visuals.Lightning(ultimateId, ultimateCenter, foe.transform.position);
            }
            ultimatePulses--;
            nextUltimatePulse = Now + .85f;
        }
    }
}
