/*
 * Chooses Russian or English strings from Plugin.Russian. In Russian mode it also loads OS fonts
 * and registers a built Cyrillic TextMeshPro font as a global fallback. Harmony postfixes on the
 * card display methods run Fit on text under a GrimdarkCard, letting Cyrillic strings wrap and
 * shrink. Dispose unregisters and destroys the fonts. Russian tables for faction names and legacy
 * ability texts are kept here as well.
 */
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;

namespace CyroTix;

internal static class Localization
{
    private static TMP_FontAsset cyrillic;
    private static Font systemFont;
    internal static Font HudFont => systemFont;
    /// <summary>
    /// The flag is read on every call, so a change to Plugin.Russian affects the next lookup.
    /// </summary>
    internal static string Text(string russian, string english) => Plugin.Russian ? russian : english;

    internal static void InitializeFont()
    {
        if (!Plugin.Russian) return;
        try
        {
            // Both steps share one try, so a failure after this line can leave the OS font loaded
            // while the Cyrillic asset is missing. The failure is only logged as a warning.
            systemFont = Font.CreateDynamicFontFromOSFont(["Arial", "DejaVu Sans", "Liberation Sans"], 48);
            cyrillic = CyrillicFont.Build();
            // The null-conditional skips registration when TextMeshPro has no fallback list.
            TMP_Settings.fallbackFontAssets?.Add(cyrillic);
        }
        catch (Exception e) { Debug.LogWarning("[Grimdark] Cyrillic font: " + e.Message); }
    }

    internal static bool HasCyrillicGlyphs
    {
        get
        {
            // False if the font was never built or if any upper or lower case letter in the list
            // is missing.
            if (!cyrillic) return false;
            const string letters = "АБВГДЕЁЖЗИЙКЛМНОПРСТУФХЦЧШЩЪЫЬЭЮЯабвгдеёжзийклмнопрстуфхцчшщъыьэюя";
            foreach (char letter in letters) if (!cyrillic.HasCharacter(letter)) return false;
            return true;
        }
    }
    internal static void Dispose()
    {
        // The asset is removed from the fallback list before it is destroyed, so TextMeshPro never
        // keeps a destroyed fallback.
        if (cyrillic) { TMP_Settings.fallbackFontAssets?.Remove(cyrillic); UnityEngine.Object.Destroy(cyrillic); }
        if (systemFont) UnityEngine.Object.Destroy(systemFont);
        CyrillicFont.Dispose();
    }

    private static void Fit(Component root)
    {
        // Includes inactive children, and changes only texts that contain at least one Cyrillic
        // letter.
        foreach (TMP_Text text in root.GetComponentsInChildren<TMP_Text>(true))
            if (!string.IsNullOrEmpty(text.text) && System.Text.RegularExpressions.Regex.IsMatch(text.text, "[А-Яа-яЁё]"))
            {
                text.enableWordWrapping = true;
                if (!text.enableAutoSizing)
                {
                    // The current size becomes the maximum. The minimum is the smaller of 7 and
                    // 58%: size 20 gives a minimum of 7, and size 10 gives 5.8. Texts that already
                    // auto-size keep their own bounds.
                    float size = text.fontSize;
                    text.fontSizeMax = size;
                    text.fontSizeMin = Mathf.Min(7f, size * .58f);
                    text.enableAutoSizing = true;
                }
                // Text that still does not fit at the minimum size is cut off with an ellipsis.
                text.overflowMode = TextOverflowModes.Ellipsis;
            }
    }

    internal static readonly string[] Factions =
    [
        "Космодесант", "Хаос", "Орки", "Некроны", "Тираниды", "Астра Милитарум", "Эльдары", "Тау",
        "Адептус Механикус", "Адепта Сороритас",
    ];

    /// <summary>
    /// Russian name and description pairs for the legacy abilities.
    /// </summary>
    internal static readonly (string Name, string Text)[] Legacy =
    [
        ("Император защищает", "+15% здоровья. Раз за бой: если удар оставит менее 30% здоровья, его урон делится пополам. Затем −35% входящего урона на 1,5 с."),
        ("Болтер", "Попадание вызывает взрыв: 8% урона удара, до 14. Взрыв задевает видимых врагов в радиусе 2,2. Перезарядка 1,4 с."),
        ("Протокол «Эгида»", "После блока щит действует 3 с и поглощает до 18% макс. здоровья урона одного удара. Перезарядка 7 с."),
        ("Благословение Хаоса", "Теряешь 2% макс. здоровья в секунду до порога 30%. Чем меньше здоровья, тем выше бонус к попаданию: 8–32%, до 30 урона. Интервал 0,6 с."),
        ("Разлом Варпа", "Активный блок наносит 14 урона видимым врагам в радиусе 4 и отталкивает их. Перезарядка 7 с."),
        ("Мутация плоти", "Два попадания за 2,5 с лечат на 22% урона второго, до 9% макс. здоровья. Перезарядка 2,5 с."),
        ("Больше дакки", "Стрельба на 12% быстрее, но с большей отдачей и разбросом. Каждое третье попадание добавляет 8 урона. Перезарядка 1 с."),
        ("ВАААГХ!", "Три близких попадания с интервалом до 2 с дают ярость на 3 с: +14 урона вблизи раз в 0,75 с. Перезарядка 8 с."),
        ("Броня из лома", "Блок снаряда запасает лом на 5 с. Следующее попадание наносит ещё 12 урона. Сбор раз в 2 с."),
        ("Некродермис", "Через 3 с без урона восстанавливает 3% макс. здоровья в секунду. Шанс 20% отразить 25% урона, до 12, раз в 2 с."),
        ("Фазовый покров", "После 4 с без урона ослабляет следующее вражеское попадание на 40%."),
        ("Гаусс-освежеватель", "Три попадания в одну цель с интервалами до 4 с добавляют 9% её макс. здоровья, до 22 урона. Перезарядка 2 с."),
        ("Адаптивный хитин", "Удары одного врага с интервалом до 4 с дают по 9% сопротивления за прошлый удар, до 27%. Смена врага сбрасывает эффект."),
        ("Рой пожирателей", "Попадание выпускает самонаводящуюся спору на 9 урона. Перезарядка 2,5 с. Окончательное убийство лечит на 10% макс. здоровья."),
        ("Поглощение биомассы", "Попадание по врагу с менее 40% здоровья добавляет 8 урона и лечит на 8% макс. здоровья. Перезарядка 4 с."),
        ("Окопаться", "Блок укрепляет позицию на 2,5 с. В радиусе 1,5 входящий урон снижен на 22%. Перезарядка 6 с."),
        ("Плазмаган", "Заряженное попадание: +22 урона за 5% макс. здоровья. Заряд возвращается через 3 с без попаданий по врагам."),
        ("Первый ряд, огонь!", "Активный блок пополняет магазин. Первое попадание за 3 с добавляет 10 урона. Перезарядка 7 с."),
    ];

    /// <summary>
    /// Each postfix runs after the patched method, and only in Russian mode for cards that have a
    /// GrimdarkCard among their parents.
    /// </summary>
    [HarmonyLib.HarmonyPatch(typeof(CardVisuals), "Start")]
    private static class CardTextFit
    {
        private static void Postfix(CardVisuals __instance)
        { if (Plugin.Russian && __instance.GetComponentInParent<GrimdarkCard>()) Localization.Fit(__instance); }
    }

    [HarmonyLib.HarmonyPatch(typeof(CardInfoDisplayer), "DrawCard")]
    private static class CardInfoTextFit
    {
        private static void Postfix(CardInfoDisplayer __instance)
        { if (Plugin.Russian && __instance.GetComponentInParent<GrimdarkCard>()) Localization.Fit(__instance); }
    }
}
