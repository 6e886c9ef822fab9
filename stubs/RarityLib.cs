// Stand-in for RarityLib: named rarities with relative weights, added after the game's own.
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace RarityLib.Utils
{
    public class Rarity
    {
        public string name; public float relativeRarity; public Color color, colorOff; public CardInfo.Rarity value;
        public float calculatedRarity => relativeRarity;
    }
    public static class RarityUtils
    {
        static readonly List<Rarity> rarities = new List<Rarity>
        {
            new Rarity { name = "Common", relativeRarity = 1f, value = CardInfo.Rarity.Common },
            new Rarity { name = "Uncommon", relativeRarity = .4f, value = CardInfo.Rarity.Uncommon },
            new Rarity { name = "Rare", relativeRarity = .1f, value = CardInfo.Rarity.Rare },
            new Rarity { name = "Scarce", relativeRarity = .05f, value = (CardInfo.Rarity)3 },
            new Rarity { name = "Epic", relativeRarity = .025f, value = (CardInfo.Rarity)4 },
            new Rarity { name = "Exotic", relativeRarity = .0125f, value = (CardInfo.Rarity)5 },
            new Rarity { name = "Legendary", relativeRarity = .004f, value = (CardInfo.Rarity)6 },
            new Rarity { name = "Mythical", relativeRarity = .0014f, value = (CardInfo.Rarity)7 },
        };
        public static IReadOnlyDictionary<int, Rarity> Rarities => rarities.ToDictionary(r => (int)r.value);
        /// <summary>Adds a rarity once; a second add under the same name returns the first one's value.</summary>
        public static int AddRarity(string name, float relativeRarity, Color color, Color colorOff)
        {
            var known = rarities.FirstOrDefault(r => r.name == name); if (known != null) return (int)known.value;
            var r = new Rarity { name = name, relativeRarity = relativeRarity, color = color, colorOff = colorOff, value = (CardInfo.Rarity)rarities.Count };
            rarities.Add(r); return (int)r.value;
        }
        /// <summary>The rarity under the name, or Common when no rarity carries it.</summary>
        public static CardInfo.Rarity GetRarity(string name) => rarities.FirstOrDefault(r => r.name == name)?.value ?? CardInfo.Rarity.Common;
        public static Rarity GetRarityData(CardInfo.Rarity rarity) => rarities.FirstOrDefault(r => r.value == rarity);
        /// <summary>
        /// This is fixed at 1 in this stub, so the card draw's weights come from relativeRarity
        /// alone, while RarityLib returns the modifier kept for each card.
        /// </summary>
        public static float GetCardRarityModifier(CardInfo card) => 1f;
    }
}
