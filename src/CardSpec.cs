/*
 * Holds the fixed data for one card: its title, its English and Russian text, tier, faction index,
 * a Named flag and its rules. Cards builds these in ability order, and GrimdarkCard reads them for
 * the card's title, theme, rarity and mod name.
 */
using UnityEngine;

namespace CyroTix
{
    internal sealed class CardSpec
    {
        internal readonly string Title;
        internal readonly string Description;
        internal readonly Tier Tier;
        internal readonly int Faction;
        internal readonly string RussianTitle;
        internal readonly string RussianDescription;
        internal readonly bool Named;
        internal readonly Rule[] Rules;

        internal CardSpec(string title, string description, Tier tier, int faction, string russianTitle = null, string russianDescription = null, bool named = false, params Rule[] rules)
        {
            Title = title; Description = description; Tier = tier; Faction = faction; RussianTitle = russianTitle; RussianDescription = russianDescription; Named = named; Rules = rules;
        }
    }
}
