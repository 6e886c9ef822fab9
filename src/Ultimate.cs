/*
 * Immutable description of an ultimate ability: Russian and English name and detail text, the
 * Affliction it applies and its radius. Name and Detail choose between the two texts through
 * Localization.Text.
 */
using System;
using BepInEx;
using HarmonyLib;
using Photon.Pun;
using RarityLib.Utils;
using TMPro;
using UnboundLib;
using UnboundLib.Cards;
using UnboundLib.Networking;
using UnboundLib.Utils;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace CyroTix
{
    internal readonly struct Ultimate
    {
        internal readonly string Ru;
        internal readonly string En;
        internal readonly string DetailRu;
        internal readonly string DetailEn;
        internal readonly Affliction Effect;
        internal readonly float Radius;
        internal Ultimate(string ru, string en, string detailRu, string detailEn,
            Affliction effect, float radius)
        {
            Ru = ru;
            En = en;
            DetailRu = detailRu;
            DetailEn = detailEn;
            Effect = effect;
            Radius = radius;
        }
        /// <summary>
        /// The language choice is made on every read, not stored.
        /// </summary>
        internal string Name { get { return Localization.Text(Ru, En); } }
        internal string Detail { get { return Localization.Text(DetailRu, DetailEn); } }
    }
}
