/*
 * Gives some abilities a special round, each with multipliers for damage, speed and push plus a
 * visual shape and a two-language blurb. When a gun initialises a bullet, LoadRound looks up the
 * spec for the player's weapon hero and scales the bullet by it. It then tags the bullet with a
 * CharacterRound. ImpactHook later forwards each unblocked hit to that tag. Hybrid picks an
 * optional second ability for five heroes, with Ability.Count meaning none. RoundName and Describe
 * turn the same table into text for the interface and for card descriptions.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace CyroTix
{
    internal sealed class AmmoSpec
    {
        /// <summary>
        /// Damage, Speed and Push are multipliers applied to the bullet in LoadRound. Width and
        /// Shape are handed to RoundVisual.Create.
        /// </summary>
        internal readonly AmmoImpact Impact;
        internal readonly float Damage, Speed, Width, Push;
        internal readonly int Shape;
        internal readonly string Russian, English;

        internal AmmoSpec(AmmoImpact impact, float damage, float speed, float width, float push, int shape, string ru, string en)
        { Impact = impact; Damage = damage; Speed = speed; Width = width; Push = push; Shape = shape; Russian = ru; English = en; }
    }

    internal static class CharacterAmmo
    {
        /// <summary>
        /// Abilities without an entry fire standard rounds, and TryGet fails for them. Several
        /// entries share a Shape value: 9, 11 and 12 each appear twice.
        /// </summary>
        private static readonly Dictionary<Ability, AmmoSpec> library = new Dictionary<Ability, AmmoSpec>
        {
            { Ability.Magnus, new AmmoSpec(AmmoImpact.Warp, 1.08f, 0.93f, 0.43f, 1.00f, 0, "Сгустки Варпа взрываются по области.", "Warp bolts splash on impact.") },
            { Ability.SilentKing, new AmmoSpec(AmmoImpact.Gauss, 1.16f, 1.27f, 0.29f, 1.08f, 1, "Гаусс пробивает вторую цель за первой.", "Gauss bolts pierce a second target behind the first.") },
            { Ability.Mortarion, new AmmoSpec(AmmoImpact.Plague, 0.93f, 0.83f, 0.45f, 1.00f, 2, "Чумной заряд оставляет облако на 2,1 с.", "Plague rounds leave a toxic cloud for 2.1s.") },
            { Ability.Ghazghkull, new AmmoSpec(AmmoImpact.Scrap, 1.06f, 0.93f, 0.57f, 1.50f, 3, "Лом повышает отбрасывание; каждый четвёртый снаряд взрывается.", "Scrap rounds knock back harder; every fourth shell explodes.") },
            { Ability.Abaddon, new AmmoSpec(AmmoImpact.Rupture, 1.04f, 0.98f, 0.40f, 1.21f, 4, "Снаряд оставляет спазм Варпа с отбрасыванием.", "Dark rounds open a knockback rupture.") },
            { Ability.Sanguinius, new AmmoSpec(AmmoImpact.Angel, 1.03f, 1.12f, 0.32f, 1.00f, 5, "Световые перья наносят дополнительный урон в полёте.", "Angel feathers deal bonus damage in flight.") },
            { Ability.Farsight, new AmmoSpec(AmmoImpact.Rail, 1.10f, 1.55f, 0.28f, 1.10f, 6, "Рельсовый заряд пробивает до двух целей за первой.", "Rail shots pierce up to two targets behind the first.") },
            { Ability.Swarmlord, new AmmoSpec(AmmoImpact.Acid, 1.00f, 0.88f, 0.42f, 1.00f, 7, "Биозаряд оставляет лужу кислоты на 1,6 с.", "Bio-rounds leave an acid pool for 1.6s.") },
            { Ability.Imotekh, new AmmoSpec(AmmoImpact.Chain, 1.00f, 1.19f, 0.32f, 1.00f, 8, "Разряд перескакивает на две цели с ослаблением.", "Lightning jumps to two targets with falloff.") },
            { Ability.Ahriman, new AmmoSpec(AmmoImpact.Rune, 1.00f, 1.03f, 0.39f, 1.00f, 9, "Руна замедляет поражённого врага на 1,3 с.", "Rune shots slow the target for 1.3s.") },
            { Ability.Fulgrim, new AmmoSpec(AmmoImpact.Lunge, 1.03f, 1.46f, 0.27f, 1.05f, 10, "В период выпада попадание вызывает два быстрых всплеска.", "During lunge, an impact fires two quick pulses.") },
            { Ability.Vulkan, new AmmoSpec(AmmoImpact.Flame, 1.04f, 1.00f, 0.47f, 1.12f, 11, "Попадание оставляет на цели три тика ожога.", "Impact burns the target over three ticks.") },
            { Ability.Lucius, new AmmoSpec(AmmoImpact.Delight, 1.02f, 1.16f, 0.32f, 1.00f, 11, "Клинки наслаждения слегка доворачивают к ближайшей цели.", "Blades of Pleasure curve slightly toward the nearest target.") },
            { Ability.DeathJester, new AmmoSpec(AmmoImpact.Shrieker, 0.97f, 1.10f, 0.36f, 1.00f, 9, "Визжащие боеприпасы раскалываются на веер из трёх осколков.", "Shrieker rounds break into a fan of three shards.") },
            { Ability.Drazhar, new AmmoSpec(AmmoImpact.Cross, 1.04f, 1.17f, 0.34f, 1.00f, 12, "Пара рассекателей движется по перекрёстной траектории.", "A pair of splitters follows crossing trajectories.") },
            { Ability.Eldrad, new AmmoSpec(AmmoImpact.Crystal, 0.98f, 1.28f, 0.34f, 1.00f, 12, "Кристалл раскалывается, поражая ближайшие две цели.", "Crystals shatter into two nearby enemies.") },
        };

        internal static bool TryGet(Ability id, out AmmoSpec spec) { return library.TryGetValue(id, out spec); }

        internal static string Describe(Ability id)
        {
            AmmoSpec spec;
            // Returns an empty string when there is no spec. When there is one, the text starts
            // with a space so GrimdarkCard can append it straight after the hero rules text.
            return TryGet(id, out spec) ? " " + Localization.Text(spec.Russian, spec.English) : "";
        }

        /// <summary>
        /// Ability.Count is the "no hybrid" sentinel. It is returned when the Hybrids setting is
        /// off, when the hero has no partner listed here, or when the state lacks that partner.
        /// </summary>
        internal static Ability Hybrid(CombatState state, Ability id)
        {
            if (!Plugin.Hybrids) return Ability.Count;
            switch (id)
            {
                case Ability.Magnus: return state.Has(Ability.Ahriman) ? Ability.Ahriman : Ability.Count;
                case Ability.Mortarion: return state.Has(Ability.Typhus) ? Ability.Typhus : Ability.Count;
                case Ability.Lucius: return state.Has(Ability.Fulgrim) ? Ability.Fulgrim : Ability.Count;
                case Ability.SilentKing: return state.Has(Ability.Imotekh) ? Ability.Imotekh : Ability.Count;
                case Ability.DeathJester: return state.Has(Ability.Solitaire) ? Ability.Solitaire : Ability.Count;
                default: return Ability.Count;
            }
        }

        internal static string RoundName(CombatState state)
        {
            Ability id = state.WeaponHero;
            // Checked first, so a hero without a spec always reads as standard ammunition, even if
            // Hybrid would pair it.
            AmmoSpec spec; if (!TryGet(id, out spec)) return Localization.Text("Обычные снаряды", "Standard ammunition");
            Ability other = Hybrid(state, id);
            // A hybrid pairing takes precedence over the impact-specific names below and is shown
            // with the partner's title. For example, Magnus with Ahriman held gives "Hybrid · "
            // plus Ahriman's title.
            if (other != Ability.Count) return Localization.Text("Гибрид · ", "Hybrid · ") + Progression.Title(other);
            switch (spec.Impact)
            {
                case AmmoImpact.Delight: return Localization.Text("Клинки наслаждения", "Blades of Pleasure");
                case AmmoImpact.Shrieker: return Localization.Text("Визжащие боеприпасы", "Shrieker rounds");
                case AmmoImpact.Cross: return Localization.Text("Рассекатели", "Splitter rounds");
                // Delight, Shrieker and Cross get their own round names. Every other impact reuses
                // the hero title.
                default: return Progression.Title(id);
            }
        }

        [HarmonyPatch(typeof(Gun), "BulletInit")]
        private static class LoadRound
        {
            /// <summary>
            /// Runs after Gun.BulletInit for every bullet while combat is active.
            /// </summary>
            private static void Postfix(Gun __instance, GameObject bullet)
            {
                if (!Combat.Active || !__instance.player || !bullet) return;
                CombatState state = Combat.Attach(__instance.player); Ability id = state.WeaponHero, second = CharacterAmmo.Hybrid(state, id);
                ProjectileHit hit = bullet.GetComponentInChildren<ProjectileHit>(); MoveTransform move = bullet.GetComponentInChildren<MoveTransform>();
                // A hit that already carries CharacterRound has been scaled once, so returning
                // here stops the multipliers from stacking a second time.
                if (!hit || !move || hit.GetComponent<CharacterRound>()) return;
                // Motion is bound before the spec lookup, so EternalRoundMotion is attached even
                // for heroes with no entry in the table.
                if (!move.GetComponent<EternalRoundMotion>()) move.gameObject.AddComponent<EternalRoundMotion>().Bind(state, move, hit, id, second);
                AmmoSpec spec; if (!CharacterAmmo.TryGet(id, out spec)) return;
                // Extra special power only counts half toward damage. For example, Magnus (1.08)
                // with power 1.4 gives 1 + 0.4 × 0.5 = 1.2, so damage × 1.296. At power 1 the
                // multiplier is exactly spec.Damage.
                float power = state.SpecialPower(id) + state.AmmoSpecial(id); hit.damage *= spec.Damage * (1f + (power - 1f) * 0.5f);
                // Push scales with the full power. For example, Ghazghkull's 1.5 at power 1.4
                // gives force × 2.1.
                hit.force *= spec.Push * power; move.velocity *= spec.Speed;
                hit.gameObject.AddComponent<CharacterRound>().Bind(id, spec, state, second);
                if (Plugin.FxEnabled) RoundVisual.Create(move.transform, id, spec.Shape, spec.Width, true);
                // The sound plays only for players that Combat.Owns, while the stat changes above
                // apply to every player's bullets.
                if (Combat.Owns(__instance.player)) HeroVisuals.Sound(id, (Vector2)bullet.transform.position, 0.09f);
            }
        }

        [HarmonyPatch(typeof(ProjectileHit), "RPCA_DoHit")]
        private static class ImpactHook
        {
            /// <summary>
            /// Blocked hits are skipped. The hit player is resolved from the photon view ID with
            /// Combat.Find and passed to the round's Impact.
            /// </summary>
            private static void Postfix(ProjectileHit __instance, Vector2 hitPoint, Vector2 vel, int viewID, bool wasBlocked)
            {
                if (!wasBlocked) { var round = __instance.GetComponent<CharacterRound>(); if (round != null) { round.Impact(hitPoint, vel, Combat.Find(viewID)); } }
            }
        }
    }
}
