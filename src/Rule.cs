/*
 * Holds one trigger rule parsed from a comma-separated text row: which signal it reacts to, a gate
 * condition, a streak count, a cooldown, the effect to apply and its numeric value. The struct is
 * read-only, so a rule is fixed once constructed.
 */
using System;
using System.Globalization;
using HarmonyLib;
using UnboundLib;
using UnboundLib.Cards;
using UnboundLib.Networking;
using ExitGames.Client.Photon;
using Photon.Pun;
using RarityLib.Utils;
using SoundImplementation;
using UnityEngine;
using Random = UnityEngine.Random;
namespace CyroTix
{
    internal readonly struct Rule
    {
        internal readonly Signal Signal;
        internal readonly Gate Gate;
        internal readonly int Streak;
        internal readonly float Cooldown;
        internal readonly Effect Effect;
        internal readonly float Value;
        /// <summary>
        /// Fields must come in the order Signal, Gate, Streak, Cooldown, Effect, Value; extra
        /// fields are ignored. Fewer than six fields, unknown enum names or malformed numbers
        /// throw. Enum names match case-insensitively, and numbers use the invariant culture, so
        /// "1.5" always parses with a dot.
        /// </summary>
        internal Rule(string row)
        {
            string[] f = row.Split(',');
            Signal = (Signal)Enum.Parse(typeof(Signal), f[0], true);
            // A literal "0" stands for Gate.Any without going through Enum.Parse.
            Gate = f[1] == "0" ? Gate.Any : (Gate)Enum.Parse(typeof(Gate), f[1], true);
            Streak = int.Parse(f[2], CultureInfo.InvariantCulture);
            Cooldown = float.Parse(f[3], CultureInfo.InvariantCulture);
            Effect = (Effect)Enum.Parse(typeof(Effect), f[4], true);
            Value = float.Parse(f[5], CultureInfo.InvariantCulture);
        }
    }
}
