/*
 * Gives each hero's bullets their own stats, components and look when a gun fires, and decides
 * whether such a bullet may hit its own shooter. When a bullet is set up, LoadRound reads the
 * shooter's CombatState and attaches motion and effect components. If TryGet yields an AmmoSpec,
 * it also scales damage, force and speed and tags the hit object with a CharacterRound. TryGet
 * reads two static dictionaries: a fixed table, and a cache of specs built on first request from
 * HeroRework signatures. ImpactHook's prefix cancels hits on the shooter unless the round's
 * WasReflectedByOpponent flag is set; its postfix sets that flag after a fresh block by an enemy
 * and otherwise runs the round's Impact.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using HarmonyLib;
using InControl;
using Photon.Pun;
using TMPro;
using UnboundLib;
using UnboundLib.Cards;
using UnboundLib.Networking;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace CyroTix
{
    /// <summary>
    /// Holds all per-hero ammunition data and the two Harmony patches that apply it to live
    /// bullets; its only state is the two dictionaries declared further down.
    /// </summary>
    internal static class CharacterAmmo {
        /// <summary>
        /// Resolution order matters: war heroes and DarkAgeHumanity read only the fixed table and
        /// never get rework text. Other ids use the cache first, then a HeroRework signature. An id
        /// that is neither a war hero nor reworked returns false even when the fixed table has an
        /// entry for it.
        /// </summary>
        internal static bool TryGet(Ability id, out AmmoSpec spec) {
            if (CombatState.WarHero(id) || id == Ability.DarkAgeHumanity) return library.TryGetValue(id, out spec);
            if (reworked.TryGetValue(id, out spec)) return true;
            HeroSignature signature;
            if (!HeroRework.TryGet(id, out signature)) return false;
            AmmoSpec original;
            bool hasOriginal = library.TryGetValue(id, out original);
            // This prefix becomes the start of both description fields, so the same Russian
            // sentence also leads the English text.
            string extra = signature.Ammo + ". " + signature.AmmoDetails + " Интервал дополнительного эффекта 0,3 с.";
            // Three reworked ids get one more sentence added to the shared prefix before the spec
            // is built.
            if (id == Ability.Ahriman) extra += " Пуля в пределах 1,2 м от печати один раз меняет курс к точке в 4 м от печати по прицелу.";
            if (id == Ability.Lelith) extra += " При скользящем касании поверхности клинок один раз рикошетит.";
            if (id == Ability.Snikrot) extra += " При близком промахе игла один раз загибается назад к видимой цели.";
            // With a table entry, the stats and shape are kept and only the texts change. For
            // example, Ahriman keeps Rune, damage 1, speed 1.03, width .39, push 1, shape 9.
            // Without one, the multipliers are all 1, width is .36 and the shape is the
            // signature's Impact cast to int.
            spec = hasOriginal
                ? new AmmoSpec(original.Impact, original.Damage, original.Speed, original.Width, original.Push,
                    original.Shape, extra + " " + original.Russian, extra + " " + original.English)
                : new AmmoSpec(AmmoImpact.Signature, 1, 1, .36f, 1, (int) signature.Impact, extra, extra);
            // The cache is checked at the top of TryGet, so Add only ever sees a new key. Later
            // calls for this id return the stored spec without rebuilding it.
            reworked.Add(id, spec);
            return true;
        }

        /// <summary>
        /// The leading space lets callers append the text straight after their own; an id without a
        /// spec gives an empty string, so nothing is appended.
        /// </summary>
        internal static string Describe(Ability id) {
            AmmoSpec spec;
            return TryGet(id, out spec) ? " " + Localization.Text(spec.Russian, spec.English) : "";
        }

        /// <summary>
        /// Ability.Count serves as the "no hybrid" result. A pairing counts only when the global
        /// Hybrids switch is on and the state holds the partner. For example, Magnus with Ahriman
        /// held gives Ahriman; Magnus alone gives Count.
        /// </summary>
        internal static Ability Hybrid(CombatState state, Ability id) {
            if (!Plugin.Hybrids) return Ability.Count;
            switch (id) {
                case Ability.Magnus: return state.Has(Ability.Ahriman) ? Ability.Ahriman : Ability.Count;
                case Ability.Mortarion: return state.Has(Ability.Typhus) ? Ability.Typhus : Ability.Count;
                case Ability.Lucius: return state.Has(Ability.Fulgrim) ? Ability.Fulgrim : Ability.Count;
                case Ability.SilentKing: return state.Has(Ability.Imotekh) ? Ability.Imotekh : Ability.Count;
                case Ability.DeathJester: return state.Has(Ability.Solitaire) ? Ability.Solitaire : Ability.Count;
                default: return Ability.Count;
            }
        }

        /// <summary>
        /// The checks run in priority order: no spec gives the standard label, then a hybrid
        /// partner's title, then the form or phase name for the two evolving heroes, then the
        /// rework's ammo name. Only after those does the impact type pick a fixed name, falling
        /// back to the hero's title.
        /// </summary>
        internal static string RoundName(CombatState state) {
            Ability id = state.WeaponHero;
            AmmoSpec spec;
            if (!TryGet(id, out spec)) return Localization.Text("Обычные снаряды", "Standard ammunition");
            Ability hybrid = Hybrid(state, id);
            if (hybrid != Ability.Count) return Localization.Text("Гибрид · ", "Hybrid · ") + Progression.Title(hybrid);
            if (id == Ability.DarkAgeHumanity) return CombatState.TechnologyAmmunition(state.TechnologyForm);
            if (id == Ability.DarkKing) return CombatState.DarkAmmunition(state.DarkVisualPhase);
            HeroSignature reworked;
            if (HeroRework.TryGet(id, out reworked)) return reworked.Ammo;
            // These three fixed names are returned as they stand, without passing through
            // Localization.Text.
            switch (spec.Impact) {
                case AmmoImpact.Delight: return "Клинки наслаждения";
                case AmmoImpact.Shrieker: return "Визжащие боеприпасы";
                case AmmoImpact.Cross: return "Рассекатели";
                default: return Progression.Title(id);
            }
        }

        /// <summary>
        /// Constructor order is impact, damage, speed, width, push, shape, Russian text, English
        /// text. Damage, speed and push multiply the bullet's values in LoadRound, while width and
        /// shape go to RoundVisual.Create. For example, Farsight's speed 1.55 makes its bullets 55%
        /// faster than the gun's base velocity.
        /// </summary>
        private static readonly Dictionary<Ability, AmmoSpec> library = new Dictionary<Ability, AmmoSpec> {
            { Ability.Trazyn, new AmmoSpec(AmmoImpact.Rune, 1f, 1.03f, .37f, 1f, 9,
                "Стазисный кристалл на поверхности с задержкой выпускает направленный импульс.",
                "A stasis crystal launches a delayed pulse after striking a surface.") },
            { Ability.Imperator, new AmmoSpec(AmmoImpact.Crown, 1.1f, 1.28f, .45f, 1.04f, 6,
                "Гнев Императора — золотое копьё и направленный взрыв.",
                "Гнев Императора — золотое копьё и направленный взрыв.") },
            { Ability.Khorne, new AmmoSpec(AmmoImpact.Lunge, 1.08f, 1, .6f, 1.26f, 11,
                "Вращающийся топор прорезает противников рядом с траекторией и вызывает кровотечение.",
                "The rotating axe cuts enemies alongside its flight path and applies bleed.") },
            { Ability.Nurgle, new AmmoSpec(AmmoImpact.Plague, .92f, .87f, .53f, 1f, 2,
                "Живые споры при столкновении оставляют очаг на 5 с. Он заражает и замедляет врагов и лечит Нургла.",
                "Living spores leave a blight zone for 5s on impact. It poisons and slows enemies and heals Nurgle.") },
            { Ability.Tzeentch, new AmmoSpec(AmmoImpact.Fates, .96f, 1.14f, .38f, 1f, 9,
                "Осколки судьбы разлетаются веером.",
                "Осколки судьбы разлетаются веером.") },
            { Ability.Slaanesh, new AmmoSpec(AmmoImpact.Lunge, .94f, 1.12f, .46f, 1.05f, 1,
                "Попадания и боковые волны накапливают до трёх меток на 3 с. Метки усиливают следующий резонанс, волна замедляет стрельбу.",
                "Hits and lateral waves apply up to three 3-second marks. Marks amplify the next resonance and waves slow enemy fire.") },
            { Ability.VoidDragon, new AmmoSpec(AmmoImpact.Gauss, 1.08f, 1.23f, .42f, 1.12f, 6,
                "Копьё живого металла пробивает противника.",
                "Копьё живого металла пробивает противника.") },
            { Ability.Nightbringer, new AmmoSpec(AmmoImpact.Wave, 1, 1.05f, .56f, 1.08f, 12,
                "Чёрные полумесяцы расширяются в полёте.",
                "Чёрные полумесяцы расширяются в полёте.") },
            { Ability.DarkAgeHumanity, new AmmoSpec(AmmoImpact.Absolute, .9f, 1.18f, .52f, 1f, 9,
                "Боеприпасы меняются при эволюции: наведению на метки, гравитационным узлам и записи траекторий соответствуют три стадии.",
                "Three forms bring mark seeking, gravity nodes, and recorded trajectories.") },
            { Ability.DarkKing, new AmmoSpec(AmmoImpact.Absolute, 1.08f, 1.34f, .75f, 1.12f, 15,
                "Копья возвращаются к владельцу; осколки пополняют залп Власти над реальностью; Вестники останавливаются, наводятся на цели и создают повреждающие связи.",
                "Spears return to their owner; shards charge the reality volley; heralds pause, track targets and form damaging links.") },
            { Ability.Deceiver, new AmmoSpec(AmmoImpact.Fates, 1.05f, 1.18f, .42f, 1f, 9,
                "Ложные звёзды разделяются. Прямое попадание запускает отложенный взрыв.",
                "False stars split. A direct hit starts a delayed blast.") },
            { Ability.Khaine, new AmmoSpec(AmmoImpact.Flame, 1.02f, 1.12f, .51f, 1.1f, 11,
                "Копьё отводит вбок одну встречную пулю в радиусе 1,2 и поджигает цель.",
                "Each lance deflects one incoming shot within 1.2 units and ignites its target.") },
            { Ability.Ynnead, new AmmoSpec(AmmoImpact.Crystal, .99f, 1.18f, .48f, 1f, 9,
                "Фазовый заряд разбивается о близкие цели.",
                "Фазовый заряд разбивается о близкие цели.") },
            { Ability.Guilliman, new AmmoSpec(AmmoImpact.Rail, 1.04f, 1.15f, .34f, 1.08f, 6,
                "Болт пробивает ещё две цели. В первые 1,5 с обычный блок один раз меняет курс по прицелу.",
                "Pierces two more enemies. Block within 1.5 s to redirect airborne bolts once along your aim.") },
            { Ability.Karamazov, new AmmoSpec(AmmoImpact.Gauss, 1.05f, 1.16f, .52f, 1.12f, 6,
                "Мультимельта пробивает вторую цель и тонкие препятствия.",
                "The multi-melta drills terrain and can pierce a second enemy.") },
            { Ability.Tiberos, new AmmoSpec(AmmoImpact.Cross, 1.03f, 1.14f, .44f, 1f, 12,
                "За 0,32 с заряд описывает двойную дугу. Два перекрёстных разреза, попадания поблизости поддерживают охоту.",
                "The shot snakes for 0.32 s. Crossing claws build hunt stacks on close hits.") },
            { Ability.Belakor, new AmmoSpec(AmmoImpact.Signature, 1.04f, 1.14f, .46f, 1f, 12,
                "Эхо отпечатка добивает цели по направлению полёта.",
                "The shadow echo repeats the impact line.") },
            { Ability.Thunderfang, new AmmoSpec(AmmoImpact.Signature, 1.1f, 1.18f, .6f, 2.1f, 9,
                "Тяжёлые ядра разгоняются и выбивают осколки вдоль стены.",
                "Heavy shells accelerate and scatter splinters along walls.") },
            { Ability.Crookeye, new AmmoSpec(AmmoImpact.Signature, 1.1f, .9f, .4f, 1.2f, 8,
                "Блок поворачивает летящие дротики к прицелу.",
                "Block turns darts toward aim.") },
            { Ability.HorusAscended, new AmmoSpec(AmmoImpact.Signature, 1.08f, 1.2f, .58f, 1.1f, 11,
                "Последний навык определяет вторичный эффект: кровотечение, яд, искажение или резонансный разрез.",
                "The last skill determines bleed, poison, warp distortion or a delayed resonant slash.") },
            { Ability.Horus, new AmmoSpec(AmmoImpact.Rupture, 1.05f, 1.03f, .5f, 1.1f, 2,
                "Снаряд Воителя оставляет разрыв Варпа.",
                "Снаряд Воителя оставляет разрыв Варпа.") },
            { Ability.Crowe, new AmmoSpec(AmmoImpact.Wave, .98f, 1.12f, .44f, 1.1f, 12,
                "Клинок Антвира расширяется в полёте.",
                "Клинок Антвира расширяется в полёте.") },
            { Ability.Illic, new AmmoSpec(AmmoImpact.Rail, 1.04f, 1.32f, .26f, 1.11f, 6,
                "Фазовый снаряд с длинным пробивающим следом.",
                "Фазовый снаряд с длинным пробивающим следом.") },
            { Ability.MauganRa, new AmmoSpec(AmmoImpact.Fates, .97f, 1.04f, .42f, 1f, 12,
                "Сюрикеновый диск разделяется на три осколка.",
                "Сюрикеновый диск разделяется на три осколка.") },
            { Ability.Magnus, new AmmoSpec(AmmoImpact.Warp, 1.08f, .93f, .43f, 1f, 0,
                "Сгустки Варпа взрываются по области.",
                "Warp bolts splash on impact.") },
            { Ability.SilentKing, new AmmoSpec(AmmoImpact.Gauss, 1.16f, 1.27f, .29f, 1.08f, 1,
                "Гаусс пробивает вторую цель за первой.",
                "Gauss bolts pierce a second target behind the first.") },
            { Ability.Mortarion, new AmmoSpec(AmmoImpact.Plague, .93f, .83f, .45f, 1f, 2,
                "Чумной заряд оставляет цепочку ядовитых облаков по траектории и очаг при столкновении.",
                "Plague rounds leave a moving chain of poison clouds and an impact zone.") },
            { Ability.Ghazghkull, new AmmoSpec(AmmoImpact.Scrap, 1.06f, .93f, .57f, 1.5f, 3,
                "Лом повышает отбрасывание; каждый четвёртый снаряд взрывается.",
                "Scrap rounds knock back harder; every fourth shell explodes.") },
            { Ability.Abaddon, new AmmoSpec(AmmoImpact.Rupture, 1.04f, .98f, .4f, 1.21f, 4,
                "Снаряд оставляет спазм Варпа с отбрасыванием.",
                "Dark rounds open a knockback rupture.") },
            { Ability.Sanguinius, new AmmoSpec(AmmoImpact.Angel, 1.03f, 1.12f, .32f, 1f, 5,
                "Световые перья наносят дополнительный урон в полёте.",
                "Angel feathers deal bonus damage in flight.") },
            { Ability.Farsight, new AmmoSpec(AmmoImpact.Rail, 1.1f, 1.55f, .28f, 1.1f, 6,
                "Рельсовый заряд пробивает до двух целей за первой.",
                "Rail shots pierce up to two targets behind the first.") },
            { Ability.Swarmlord, new AmmoSpec(AmmoImpact.Acid, 1, .88f, .42f, 1f, 7,
                "Биозаряд доворачивает к видимой цели и оставляет кислоту на 1,6 с.",
                "Bio-rounds turn toward exposed targets and leave acid for 1.6 s.") },
            { Ability.Imotekh, new AmmoSpec(AmmoImpact.Chain, 1f, 1.19f, .32f, 1f, 8,
                "Разряд перескакивает на две цели с ослаблением.",
                "Lightning jumps to two targets with falloff.") },
            { Ability.Ahriman, new AmmoSpec(AmmoImpact.Rune, 1f, 1.03f, .39f, 1f, 9,
                "Руна замедляет поражённого врага на 1,3 с.",
                "Rune shots slow the target for 1.3s.") },
            { Ability.Fulgrim, new AmmoSpec(AmmoImpact.Lunge, 1.03f, 1.46f, .27f, 1.05f, 10,
                "В период выпада попадание вызывает два быстрых всплеска.",
                "During lunge, an impact fires two quick pulses.") },
            { Ability.Vulkan, new AmmoSpec(AmmoImpact.Flame, 1.04f, 1, .47f, 1.12f, 11,
                "Заряд разгоняется 0,55 с и обжигает цель трижды.",
                "Accelerates for 0.55 s and burns the target three times.") },
            { Ability.Lucius, new AmmoSpec(AmmoImpact.Delight, 1.02f, 1.16f, .32f, 1f, 11,
                "Клинки наслаждения слегка доворачивают к ближайшей цели.",
                "Blades of Pleasure curve slightly toward the nearest target.") },
            { Ability.DeathJester, new AmmoSpec(AmmoImpact.Shrieker, .97f, 1.1f, .36f, 1f, 9,
                "Визжащие боеприпасы раскалываются на веер из трёх осколков.",
                "Shrieker rounds break into a fan of three shards.") },
            { Ability.Drazhar, new AmmoSpec(AmmoImpact.Cross, 1.04f, 1.17f, .34f, 1f, 12,
                "Пара рассекателей движется по перекрёстной траектории.",
                "A pair of splitters follows crossing trajectories.") },
            { Ability.Eldrad, new AmmoSpec(AmmoImpact.Crystal, .98f, 1.28f, .34f, 1f, 12,
                "Кристалл раскалывается, поражая ближайшие две цели.",
                "Crystals shatter into two nearby enemies.") }
        };
        /// <summary>
        /// Filled lazily by TryGet, one entry per reworked id. Nothing here removes entries, so a
        /// built spec keeps the description from its first build.
        /// </summary>
        private static readonly Dictionary<Ability, AmmoSpec> reworked =
            new Dictionary<Ability, AmmoSpec>();

        [HarmonyPatch(typeof(Gun), "BulletInit")]
        static class LoadRound {
            /// <summary>
            /// Runs after the game has set up each fired bullet. The order is: general components
            /// for every shooter, then spec-based scaling, then the tag, extra components, visuals
            /// and sound.
            /// </summary>
            static void Postfix(Gun __instance, GameObject bullet) {
                // Leaves bullets untouched outside an active combat or without an owning player.
                if (!Combat.Active || !__instance.player || !bullet) return;
                CombatState own = Combat.Attach(__instance.player);
                Ability id = own.WeaponHero;
                Ability hybrid = CharacterAmmo.Hybrid(own, id);
                ProjectileHit hit = bullet.GetComponentInChildren<ProjectileHit>();
                MoveTransform move = bullet.GetComponentInChildren<MoveTransform>();
                // A bullet that already carries a CharacterRound has been through this postfix, so
                // returning here keeps its damage, force and speed from being multiplied twice.
                if (!hit || !move || hit.GetComponent<CharacterRound>()) return;
                // ArcFieldRound is added only for players that Combat.Owns, and only once per
                // bullet.
                if (Combat.Owns(__instance.player) && !move.GetComponent<ArcFieldRound>())
                    move.gameObject.AddComponent<ArcFieldRound>().Bind(__instance.player, move, hit);
                // EternalRoundMotion is the fallback when ZenProjectileIntegration.Attach reports
                // false. This line and the next two also run for heroes without an AmmoSpec.
                if (!ZenProjectileIntegration.Attach(id, move) && !move.GetComponent<EternalRoundMotion>()) move.gameObject.AddComponent<EternalRoundMotion>().Bind(own, move, hit, id, hybrid);
                own.CrusadeFactionShot(move);
                if (CombatState.WarHero(id)) own.WarBullet(move, hit);
                AmmoSpec spec;
                // Past this point only heroes with a spec are changed; the rest keep the gun's own
                // damage, force and speed.
                if (!CharacterAmmo.TryGet(id, out spec)) return;
                float visualPower = own.SpecialPower(id) + own.AmmoSpecial(id);
                // Only half of the power above 1 feeds damage. For example, spec damage 1.1 with
                // visualPower 2 gives 1.1 × 1.5 = 1.65 before the global ProjectileDamage factor.
                // With visualPower 1 the factor is just the spec damage.
                hit.damage *= spec.Damage * (1f + (visualPower - 1f) * .5f) * PowerProfiles.ProjectileDamage;
                if (id == Ability.DarkKing) hit.damage *= own.DarkProjectilePower;
                // Force takes the full visualPower, unlike damage. For example, push 1.5 with
                // power 2 triples the bullet's force.
                hit.force *= spec.Push * visualPower;
                // DarkAgeHumanity ignores spec.Speed: form 1 gives 2.2, form 2 gives .89, and any
                // other form gives 1.44.
                float round = id == Ability.DarkAgeHumanity
                    ? own.TechnologyForm == 1 ? 2.2f : own.TechnologyForm == 2 ? .89f : 1.44f : spec.Speed;
                move.velocity *= round;
                if (id == Ability.DarkAgeHumanity) move.gameObject.AddComponent<TechRound>().Bind(own, move, hit);
                // The tag sits on the ProjectileHit's object because ImpactHook looks it up with
                // GetComponent on that same object. Its presence also marks the bullet as already
                // processed.
                CharacterRound character = hit.gameObject.AddComponent<CharacterRound>();
                character.Bind(id, spec, own, hybrid);
                if (id == Ability.DarkKing)
                    move.gameObject.AddComponent<DarkRound>().Bind(own, move, hit, character);
                // The shape follows the same form switch for DarkAgeHumanity (6, 9, else 1) and
                // DarkKing's visual phase (6, 9, else 15); every other hero uses spec.Shape.
                if (Plugin.FxEnabled)
                    RoundVisual.Create(move.transform, id, id == Ability.DarkAgeHumanity
                        ? own.TechnologyForm == 1 ? 6 : own.TechnologyForm == 2 ? 9 : 1
                        : id == Ability.DarkKing
                            ? own.DarkVisualPhase == 1 ? 6 : own.DarkVisualPhase == 2 ? 9 : 15
                            : spec.Shape, spec.Width, true);
                // The firing sound plays only for players that Combat.Owns, at the bullet's spawn
                // position.
                if (Combat.Owns(__instance.player))
                    HeroVisuals.Sound(id, (Vector2) bullet.transform.position, .09f);
            }
        }

        [HarmonyPatch(typeof(ProjectileHit), "RPCA_DoHit")]
        static class ImpactHook {
            /// <summary>
            /// Returning false skips the game's hit handling. A negative viewID, or a bullet
            /// without the tag, always runs the original. A tagged bullet is stopped only when the
            /// view resolves to its own shooter and WasReflectedByOpponent is still false.
            /// </summary>
            static bool Prefix(ProjectileHit __instance, int viewID) {
                if (viewID < 0) return true;
                CharacterRound round = __instance.GetComponent<CharacterRound>();
                if (!round) return true;
                Player hit = Combat.Find(viewID);
                return !hit || hit != __instance.ownPlayer || round.WasReflectedByOpponent;
            }

            /// <summary>
            /// Runs after the hit whether or not the prefix cancelled it. That is why it repeats
            /// the check against the shooter before calling Impact.
            /// </summary>
            static void Postfix(ProjectileHit __instance, Vector2 hitPoint, Vector2 vel,
                int viewID, bool wasBlocked) {
                if (!__instance) return;
                CharacterRound round = __instance.GetComponent<CharacterRound>();
                // A negative viewID stands for a hit without a player, so the target stays null
                // and the hit still counts as a surface impact below.
                Player hit = viewID < 0 ? null : Combat.Find(viewID);
                if (!round) return;
                // A sinceReflect under .01 means the block just reflected this bullet. Setting the
                // flag only when the blocker is an enemy of the owner lets the reflected bullet
                // later damage its own shooter through the prefix.
                if (wasBlocked && __instance.sinceReflect < .01f &&
                    Combat.Enemy(__instance.ownPlayer, hit))
                    round.WasReflectedByOpponent = true;
                // A blocked hit never triggers Impact. An unblocked one does for surfaces and for
                // every player except the shooter.
                if (!wasBlocked && (!hit || hit != __instance.ownPlayer))
                    round.Impact(hitPoint, vel, hit);
            }
        }
    }
}
