/*
 * Plays cast effects, effects attached to characters, and short synthesized sounds for hero
 * abilities, and mirrors them to other clients through UnboundLib RPCs. Emit, Attach and Detach
 * act on the local client first, then send the same arguments to others when in an online room.
 * The RPC handlers repeat the Valid checks before acting. Attached effects are tracked per player
 * and style, so a new one releases the previous one, and HeroEffect reports back through Forget.
 * Generated clips and the shared material are cached until Dispose destroys them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ModdingUtils.Extensions;
using Photon.Pun;
using UnboundLib;
using UnboundLib.Networking;
using UnityEngine;

namespace CyroTix {
/// <summary>Characterful, network-synchronized impacts plus original fallback voices.</summary>
internal static class HeroVisuals {
	/// <summary>
	/// One generated clip per ability, built the first time that ability plays a sound.
	/// </summary>
	private static readonly Dictionary<Ability, AudioClip> sounds = new Dictionary<Ability, AudioClip>();
	/// <summary>
	/// Holds at most one live effect for each player and style pair.
	/// </summary>
	private static readonly Dictionary<(Player player, int style), HeroEffect> attached = new();
	private static Material material;
	/// <summary>
	/// Unscaled time before which further sounds are dropped.
	/// </summary>
	private static float soundAfter;

	/// <summary>
	/// Lazily creates the material from Sprites/Default, and stays null if the shader is missing.
	/// After Dispose the destroyed material tests false, so the next access builds a new one.
	/// </summary>
	internal static Material Material {
		get {
			if (!material) {
				Shader shader = Shader.Find("Sprites/Default");
				if (shader) material = new Material(shader);
			}
			return material;
		}
	}

	/// <summary>
	/// Gods take their color from DivineVisuals and a few heroes use fixed colors. Every other
	/// ability uses its faction's palette color, looked up through the card spec at its enum value.
	/// </summary>
	internal static Color Tint(Ability id) {
		if (DivineDraft.IsGod(id)) return DivineVisuals.Tint(id);
		switch (id) {
			case Ability.Yarrick:
			case Ability.Trazyn:
			case Ability.SilentKing:
				return new Color(0.42f, 1f, 0.37f);
			case Ability.Mortarion:
			case Ability.Typhus:
				return new Color(0.63f, 0.85f, 0.22f);
			case Ability.Sanguinius:
			case Ability.Celestine:
			case Ability.Dante:
				return new Color(1f, 0.77f, 0.31f);
			case Ability.Belakor:
				return new Color(0.65f, 0.51f, 0.86f);
			case Ability.Magnus:
				return new Color(0.96f, 0.26f, 0.8f);
			case Ability.Abaddon:
			case Ability.Angron:
				return new Color(1f, 0.13f, 0.2f);
			default:
				return Cards.Palette[Cards.Specs[(int)id].Faction];
		}
	}

	/// <summary>
	/// The caller shows the effect immediately under its own point value, then forwards identical
	/// arguments.
	/// </summary>
	internal static void Emit(Ability id, Vector2 from, Vector2 to, int style, float seconds) {
		Show(Plugin.Point, (int)id, from, to, style, seconds);
		if (PhotonNetwork.InRoom && !PhotonNetwork.OfflineMode)
			NetworkingManager.RPC_Others(typeof(HeroVisuals), nameof(Show), Plugin.Point,
				(int)id, from, to, style, seconds);
	}

	[UnboundRPC]
	private static void Show(int point, int id, Vector2 from, Vector2 to,
			int style, float seconds) {
		// Sets the longest allowed distance from the start to the end of the effect. For example,
		// a 25-unit cast is dropped for style 1 but shown for a style that CombatSurfaces
		// supports.
		float range = style == 47 ? 80f
			: CombatSurfaces.Supports(style) ? 42f : 20f;
		if (!Valid(point, id, seconds) || !Plugin.FxEnabled ||
				(to - from).sqrMagnitude > range * range) return;
		new GameObject("Grimdark cast effect") { transform = { position = from } }
			.AddComponent<HeroEffect>().Init((Ability)id, style, from, to, seconds, null);
		// Only styles 1, 2 and 15 play the cast sound.
		if (style == 1 || style == 2 || style == 15)
			Sound((Ability)id, from, 0.19f);
		if ((Ability)id == Ability.Ekrund && style == 2)
			GamefeelManager.GameFeel(Vector2.up * 2.6f);
	}

	internal static void Attach(Ability id, Player player, int style, float seconds) {
		if (!player || !Valid(Plugin.Point, (int)id, seconds)) return;
		// Style 3 is not shown on the client that owns the player, and Follow applies the same
		// rule on receiving clients.
		if (style != 3 || !Combat.Owns(player)) FollowLocal(id, player, style, seconds);
		if (!PhotonNetwork.InRoom || PhotonNetwork.OfflineMode) return;
		NetworkingManager.RPC_Others(typeof(HeroVisuals), nameof(Follow), Plugin.Point,
			(int)id, player.data.view.ViewID, style, seconds);
	}

	[UnboundRPC]
	private static void Follow(int point, int id, int view, int style, float seconds) {
		if (!Valid(point, id, seconds)) return;
		var player = Combat.Find(view);
		if (player && (style != 3 || !Combat.Owns(player)))
			FollowLocal((Ability)id, player, style, seconds);
	}

	/// <summary>
	/// Any previous effect under the same player and style is released before the new one is
	/// created. Style 4 is still created when effects are disabled.
	/// </summary>
	private static void FollowLocal(Ability id, Player player, int style, float seconds) {
		var key = (player, style);
		if (attached.TryGetValue(key, out var old) && old) old.Release();
		if (!Plugin.FxEnabled && style != 4) return;
		var holder = new GameObject("Grimdark character effect");
		holder.transform.SetParent(player.transform, false);
		var effect = holder.AddComponent<HeroEffect>();
		effect.Init(id, style, player.transform.position, player.transform.position, seconds, player);
		attached[key] = effect;
	}

	/// <summary>
	/// Removes the entry only while it still points at the reporting effect, so a replacement
	/// already stored under the same key is kept.
	/// </summary>
	internal static void Forget(Player player, int style, HeroEffect effect) {
		if (player != null && attached.TryGetValue((player, style), out var current) && current == effect)
			attached.Remove((player, style));
	}

	internal static void Clear(Player player) {
		if (!player) return;
		// Releases only styles 2 to 46, so style 1 and styles above 46 are left untouched.
		for (int style = 2; style <= 46; style++)
			if (attached.TryGetValue((player, style), out var old) && old) old.Release();
	}

	internal static void Detach(Player player) {
		if (!player) return;
		// Clears locally through the same handler that other clients receive.
		StopFollow(Plugin.Point, player.data.view.ViewID);
		if (PhotonNetwork.InRoom && !PhotonNetwork.OfflineMode)
			NetworkingManager.RPC_Others(typeof(HeroVisuals), nameof(StopFollow),
				Plugin.Point, player.data.view.ViewID);
		else Clear(player);
	}

	[UnboundRPC]
	private static void StopFollow(int point, int id) {
		if (point == Plugin.Point) Clear(Combat.Find(id));
	}

	/// <summary>
	/// Accepts only while combat is active, the point matches, the ability index is 0 to 206, and
	/// the duration is above 0 and at most 10 seconds.
	/// </summary>
	private static bool Valid(int point, int id, float seconds) {
		return Combat.Active && point == Plugin.Point && id >= 0 && id < (int)Ability.Count &&
			seconds > 0f && seconds <= 10f;
	}

	internal static void Sound(Ability id, Vector2 pos, float volume) {
		// Sounds less than 0.065 s apart are dropped. Unscaled time keeps this spacing independent
		// of time scale.
		if (!Plugin.FxEnabled || Time.unscaledTime < soundAfter) return;
		soundAfter = Time.unscaledTime + 0.065f;
		if (!sounds.TryGetValue(id, out AudioClip clip)) {
			const int n = 5400;
			float[] data = new float[n];
			// The ability value modulo 11 picks one of eleven pitches; seed 3 gives 90 + 96 = 186
			// Hz.
			int seed = ((int)id) % 11;
			float frequency = 90f + seed * 32f;
			float phase = 0f;
			for (int i = 0; i < n; i++) {
				float t = (float)i / n;
				// The pitch sweeps from 1.8 times the base frequency down to 0.48 times. 5400
				// samples at 22050 Hz last about 0.245 s.
				phase += 2f * Mathf.PI * frequency * Mathf.Lerp(1.8f, 0.48f, t) / 22050f;
				float noise = Mathf.Sin(phase * (1.47f + seed * 0.06f)) * 0.37f;
				// The envelope ramps to full volume by t = 1/38, decays as (1 - t) raised to 2.4,
				// and is scaled by 0.42.
				data[i] = (Mathf.Sin(phase + noise) + Mathf.Sin(phase * 2.13f) * 0.22f) *
					Mathf.Min(1f, t * 38f) * Mathf.Pow(1f - t, 2.4f) * 0.42f;
			}
			clip = AudioClip.Create("Grimdark " + id, n, 1, 22050, false);
			clip.SetData(data, 0);
			sounds.Add(id, clip);
		}
		GameObject audioOwner = new GameObject("Grimdark audio") { transform = { position = pos } };
		AudioSource source = audioOwner.AddComponent<AudioSource>();
		// Fully 2D, so position does not change volume. The holder is destroyed after 0.32 s,
		// which is longer than the clip.
		source.spatialBlend = 0f;
		source.PlayOneShot(clip, volume * Plugin.AudioLevel);
		UnityEngine.Object.Destroy(audioOwner, 0.32f);
	}

	/// <summary>
	/// Destroys the cached clips and material and empties the cache, then lets CombatHeraldry
	/// release its own resources.
	/// </summary>
	internal static void Dispose() {
		foreach (AudioClip clip in sounds.Values)
			if (clip) UnityEngine.Object.Destroy(clip);
		sounds.Clear();
		CombatHeraldry.Dispose();
		if (material) UnityEngine.Object.Destroy(material);
	}
}
}
