/*
 * Turns rule data into one localized sentence per rule and joins them after an optional subtitle.
 * Each sentence is built from a trigger name and a gate qualifier taken from '|'-separated tables
 * by enum index, an optional streak count, an effect phrase from Phrase with Value filled in, and
 * a cooldown note. The bool flag picks Russian or English for both the wording and the number
 * culture. Describe is the entry point; Phrase only supplies effect templates.
 */
using System;
using System.Globalization;
using System.Linq;

namespace CyroTix
{
    /// <summary>Player-facing descriptions built from rule data.</summary>
    internal static class RuleText
    {
        /// <summary>
        /// Split on '|' and indexed by (int)r.Signal, so the entry order must follow the signal
        /// enum, and the Russian and English lists must keep the same count and order.
        /// </summary>
        private const string TriggersRu = "Попадание|Блок|После урона|Входящий удар|Перехват снаряда|Периодически|Убийство|Вторичный урон|Смертельный удар";
        private const string TriggersEn = "Hit|Block|After damage|Incoming hit|Projectile block|Periodic|Kill|Secondary damage|Lethal hit";
        /// <summary>
        /// The leading separator makes entry 0 empty, so gate index 0 adds no qualifier; index 1 is
        /// the first real gate.
        /// </summary>
        private const string GatesRu = "| вблизи| издалека| в воздухе| с земли| от 24 урона| при здоровье ниже 35%| рядом с врагом| после 4 с без попаданий";
        private const string GatesEn = "| at close range| from afar| while airborne| while grounded| of 24+ damage| below 35% HP| near an enemy| after 4s without hitting";

        /// <summary>
        /// Example in English: Signal 0, Gate 1, Streak 3, Effect Strike, Value 12 and Cooldown 2.5
        /// produce "Hit at close range ×3: +12 damage (2.5s)." Signal or Gate values beyond the
        /// tables throw IndexOutOfRangeException.
        /// </summary>
        internal static string Describe(string subtitle, Rule[] rules, bool ru)
        {
            // The tables are split on each call, and the same flag chooses the matching trigger,
            // gate and phrase language.
            string[] triggers = (ru ? TriggersRu : TriggersEn).Split('|');
            string[] gates = (ru ? GatesRu : GatesEn).Split('|');
            // The culture sets the decimal separator, so 2.5 prints as "2,5" in Russian and "2.5"
            // in English.
            CultureInfo culture = CultureInfo.GetCultureInfo(ru ? "ru-RU" : "en-US");
            string body = string.Join(" ", rules.Select(r =>
            {
                // A streak of 1 or less is left out of the text.
                string streak = r.Streak > 1 ? " ×" + r.Streak : "";
                // Cooldowns of 90 s or more read as "once per point"; 1–90 s are printed with up
                // to two decimals; anything below 1 s prints nothing.
                string cooldown = r.Cooldown >= 90f ? (ru ? " (раз за бой)" : " (once per point)") :
                    r.Cooldown >= 1f ? " (" + r.Cooldown.ToString("0.##",
                        culture) + (ru ? " с)" : "s)") : "";
                // Values are formatted with "0.##", so 12.345 becomes "12.35". Phrases without
                // "{0}" are left unchanged by Replace and never show Value.
                return triggers[(int)r.Signal] + gates[(int)r.Gate] + streak + ": " +
                    Phrase(r.Effect, ru).Replace("{0}", r.Value.ToString("0.##", culture)) + cooldown + ".";
            }));
            // Any non-empty subtitle is followed by ". " before the rule sentences.
            return subtitle.Length > 0 ? subtitle + ". " + body : body;
        }

        /// <summary>
        /// Returns a template in which "{0}" marks where Describe puts the rule's Value; units and
        /// the % sign live in the template, so Value 35 reads "35% HP".
        /// </summary>
        private static string Phrase(Effect effect, bool ru)
        {
            switch (effect)
            {
                case Effect.Stand: return ru ? "выживание с {0}% здоровья" : "survive at {0}% HP";
                // This phrase has no placeholder, so the 6 s duration is fixed text and Value is
                // not shown.
                case Effect.Copy: return ru ? "копия одной допустимой карты врага на 6 с" :
                    "copy an eligible enemy card for 6s";
                case Effect.Rewind: return ru ? "возврат позиции и до {0}% здоровья" :
                    "rewind position and up to {0}% HP";
                // Here Value is read as a duration in seconds, unlike the percentage phrases
                // above.
                case Effect.Frenzy: return ru ? "ярость на {0} с: ускорение огня и сопротивление" :
                    "frenzy for {0}s: faster fire and resistance";
                case Effect.RageStrike: return ru ? "в ярости +{0} урона" : "+{0} damage while frenzied";
                case Effect.Grit: return ru ? "до {0} урона за потерянное здоровье" :
                    "up to {0} damage based on missing HP";
                case Effect.Command: return ru ? "перезарядка и щит на {0}% здоровья с бонусом Империума" :
                    "reload and {0}% HP ward plus Imperial bonus";
                case Effect.Imperial: return ru ? "до {0} урона за имперские карты" :
                    "up to {0} damage from Imperial cards";
                case Effect.Blink: return ru ? "перенос по прицелу на {0} ед. и заряд атаки" :
                    "blink {0} units along aim and prime your attack";
                case Effect.Armed: return ru ? "заряд даёт +{0} урона" : "charge grants +{0} damage";
                // Here Value is shown as a force amount.
                case Effect.Lift: return ru ? "толчок вверх (сила {0})" : "launch upward with {0} force";
                case Effect.Strike: return ru ? "+{0} урона" : "+{0} damage";
                // The 4 s limit is fixed text; only the percentage comes from Value.
                case Effect.Ward: return ru ? "щит на {0}% здоровья, до 4 с" : "{0}% HP ward for up to 4s";
                case Effect.Chaos: return ru ? "взрыв Драх’ниена на {0} урона с бонусом Хаоса" :
                    "Drach'nyen blast for {0} damage plus Chaos bonus";
                // The radius of 3 is fixed text and does not come from Value.
                case Effect.Blast: return ru ? "психовзрыв на {0} урона в радиусе 3" :
                    "psychic blast for {0} damage in radius 3";
                case Effect.Pull: return ru ? "притяжение врага с силой {0}" : "pull an enemy with {0} force";
                case Effect.Sacrifice: return ru ? "вспышка на {0} урона за 6% здоровья" :
                    "{0} damage burst at a cost of 6% HP";
                case Effect.Poison: return ru ? "{0} урона ядом за 3 тика" : "{0} poison damage over 3 ticks";
                case Effect.Reduce: return ru ? "−{0}% урона" : "−{0}% damage";
                case Effect.Fear: return ru ? "подавление стрельбы и блока цели на {0} с" :
                    "suppress the target's shooting and block for {0}s";
                case Effect.Fire: return ru ? "{0} урона огнём и последующий ожог" :
                    "{0} burn damage with a follow-up";
                case Effect.Hammer: return ru ? "{0} урона и отбрасывание" : "{0} damage and knockback";
                case Effect.Escape: return ru ? "рывок от врага (сила {0}) и щит на 10% здоровья" :
                    "dash away at {0} force with a 10% HP ward";
                case Effect.Heal: return ru ? "лечение на {0}% здоровья" : "heal {0}% HP";
                // This phrase has no placeholder, so the step limit of 3 is always shown whatever
                // Value is.
                case Effect.Upgrade: return ru ? "перезарядка и модернизация оружия (до 3 ступеней)" :
                    "reload and upgrade weapon (max 3 steps)";
                case Effect.Prototype: return ru ? "{0} урона с бонусом за модернизацию" :
                    "{0} damage plus upgrade bonus";
                case Effect.Saint: return ru ? "спасение с {0}% здоровья и слепящий свет" :
                    "remain at {0}% HP and repel nearby enemies";
                case Effect.Storm: return ru ? "молния на {0} урона по трём целям" :
                    "lightning for {0} damage to up to 3 targets";
                case Effect.Dynasty: return ru ? "щит на {0}% здоровья с бонусом некронов" :
                    "ward for {0}% HP plus Necron bonus";
                case Effect.Repair: return ru ? "лечение на {0}% с бонусом фракции" :
                    "heal {0}% HP plus faction bonus";
                case Effect.Duel: return ru ? "серия по одной цели добавляет {0} урона" :
                    "same-target streak adds {0} damage";
                case Effect.Leech: return ru ? "{0} урона, половина возвращается лечением" :
                    "{0} damage and heal for half";
                case Effect.Bastion: return ru ? "щит на {0}% здоровья рядом с точкой блока, 4 с" :
                    "{0}% HP ward near your block position for 4s";
                // This phrase has no placeholder, so Value is not shown.
                case Effect.Reload: return ru ? "мгновенное пополнение магазина" : "reload immediately";
                case Effect.Mine: return ru ? "мина на {0} урона, существует 4 с" :
                    "{0}-damage mine lasting 4s";
                case Effect.Arm: return ru ? "заряд на {0} с (+10 урона)" : "{0}s charge (+10 damage)";
                case Effect.Cloud: return ru ? "облако на 4 с ({0} урона за тик)" :
                    "4s cloud dealing {0} per tick";
                case Effect.Mark: return ru ? "метка на 4 с, следующее попадание по цели +{0} урона" :
                    "4s mark, next hit on target gains {0} damage";
                // The cap of 18 is fixed text; Value sets only the percentage.
                case Effect.Reflect: return ru ? "отражает {0}% урона (до 18)" :
                    "reflect {0}% of damage (max 18)";
                case Effect.RevivalGift: return ru ? "лечение на {0}% и щит на 8% здоровья" :
                    "heal {0}% HP and ward for 8%";
                // This phrase has no placeholder, so Value is not shown.
                case Effect.Mutate: return ru ? "адаптация и заряд следующего удара" :
                    "adapt and prime the next hit";
                case Effect.Surgery: return ru ? "лечение на {0}% здоровья и толчок вверх" :
                    "heal {0}% HP and recoil upward";
                case Effect.Fade: return ru ? "щит на {0}% здоровья и рывок назад" :
                    "{0}% HP ward and dash backward";
                // The damage of 9 is fixed text, so Value does not appear.
                case Effect.Spore: return ru ? "самонаводящаяся спора на 9 урона" :
                    "homing spore dealing 9 damage";
                case Effect.Adapt: return ru ? "щит на {0}% здоровья с бонусом фракции" :
                    "{0}% HP ward plus faction bonus";
                case Effect.BurnThrough: return ru ? "прожиг на {0} урона с повторным ударом" :
                    "{0} damage with a follow-up hit";
                case Effect.Rail: return ru ? "{0} урона цели и врагу за ней" :
                    "{0} damage to target and enemy behind";
                case Effect.Bleed: return ru ? "{0} периодического урона и толчок" :
                    "{0} damage over time and push";
                case Effect.Armor: return ru ? "поглощение урона до {0}% здоровья" :
                    "absorb up to {0}% HP of incoming damage";
                case Effect.Dash: return ru ? "рывок по прицелу (сила {0})" : "dash toward aim with {0} force";
                // This phrase has no placeholder, so Value is not shown.
                case Effect.Purge: return ru ? "щит и снятие отравления Grimdark" :
                    "ward and purge Grimdark poison";
                // Any effect without a case here makes Describe throw for the whole rule list, so
                // each new Effect member needs a phrase.
                default: throw new ArgumentOutOfRangeException(nameof(effect));
            }
        }
    }
}
