/*
 * Draws ability cast effects and sounds, and keeps other clients in step with them. Emit, Attach
 * and Detach first run their handler locally. When the client is in a Photon room that is not in
 * offline mode, they also send the same arguments to the other clients through Unbound RPCs. Show
 * and Follow check their arguments with Valid before doing anything. Effects that follow a player
 * are kept in a dictionary keyed by player and style, so a new one replaces the old one. Each
 * HeroEffect redraws itself every frame and unregisters through Forget when it ends. Sound clips
 * are built once per ability and cached until Dispose.
 */
using System;
using System.Collections.Generic;
using Photon.Pun;
using UnboundLib;
using UnboundLib.Networking;
using UnityEngine;
using UObject = UnityEngine.Object;

namespace CyroTix;

internal static class HeroVisuals
{
    private static Material material;
    /// <summary>
    /// Holds at most one live following effect for each player and style pair.
    /// </summary>
    private static readonly Dictionary<(Player player, int style), HeroEffect> attached = [];
    /// <summary>
    /// Unscaled time before which Sound plays nothing, so all sounds share one throttle.
    /// </summary>
    private static float soundAfter;
    private static readonly Dictionary<Ability, AudioClip> sounds = [];
    /// <summary>
    /// Built on first use from the Sprites/Default shader, or null if that shader is missing.
    /// Unity's object truth test also fails for a destroyed material, so the getter rebuilds it
    /// after Dispose.
    /// </summary>
    internal static Material Material => material
        ? material
        : material = Shader.Find("Sprites/Default") is { } shader ? new(shader) : null;

    /// <summary>
    /// The listed abilities have fixed colours. Any other ability uses the palette colour of its
    /// faction, looked up in Cards.Specs by the enum's integer value.
    /// </summary>
    internal static Color Tint(Ability id) => id switch
    {
        Ability.Yarrick or Ability.Trazyn or Ability.SilentKing => new(0.42f, 1f, 0.37f),
        Ability.Mortarion or Ability.Typhus => new(0.63f, 0.85f, 0.22f),
        Ability.Sanguinius or Ability.Celestine or Ability.Dante => new(1f, 0.77f, 0.31f),
        Ability.Magnus => new(0.96f, 0.26f, 0.8f),
        Ability.Abaddon or Ability.Angron => new(1f, 0.13f, 0.2f),
        _ => Cards.Palette[Cards.Specs[(int)id].Faction],
    };

    internal static void Emit(Ability id, Vector2 from, Vector2 to, int style, float seconds)
    {
        Show(Plugin.Point, (int)id, from, to, style, seconds);
        if (PhotonNetwork.InRoom && !PhotonNetwork.OfflineMode)
            NetworkingManager.RPC_Others(typeof(HeroVisuals), nameof(Show), Plugin.Point, (int)id, from, to, style, seconds);
    }
    [UnboundRPC]
    private static void Show(int point, int id, Vector2 from, Vector2 to, int style, float seconds)
    {
        // Spans longer than 20 units are dropped by the squared-length test. For example, (0,0) to
        // (15,15) gives 450, which is over 400.
        if (!Valid(point, id, seconds) || !Plugin.FxEnabled || (to - from).sqrMagnitude > 400f) return;
        new GameObject("Grimdark cast effect") { transform = { position = from } }
            .AddComponent<HeroEffect>().Init((Ability)id, style, from, to, seconds);
        // Only styles 1 and 2 make a sound here. One ability with style 2 also triggers a fixed
        // upward game-feel kick.
        if (style is 1 or 2) Sound((Ability)id, from, 0.19f);
        if ((Ability)id == Ability.ConstantinTheAstartes && style == 2) GamefeelManager.GameFeel(Vector2.up * 2.6f);
    }

    internal static void Attach(Ability id, Player player, int style, float seconds)
    {
        // The player is passed as its PhotonView ViewID, and receivers turn it back into a Player
        // with Combat.Find.
        Follow(Plugin.Point, (int)id, player.data.view.ViewID, style, seconds);
        if (PhotonNetwork.InRoom && !PhotonNetwork.OfflineMode)
            NetworkingManager.RPC_Others(typeof(HeroVisuals), nameof(Follow), Plugin.Point, (int)id, player.data.view.ViewID, style, seconds);
        else if (!PhotonNetwork.InRoom) FollowLocal(id, player, style, seconds);
    }
    [UnboundRPC]
    private static void Follow(int point, int id, int view, int style, float seconds)
    {
        if (!Valid(point, id, seconds)) return;
        Player player = Combat.Find(view);
        if (player) FollowLocal((Ability)id, player, style, seconds);
    }
    /// <summary>
    /// Any live effect under the same key is released first. Style 4 is still created when effects
    /// are off, because it is what hides the holder's sprites. The effect is parented to the player
    /// with local coordinates kept, so it moves with them.
    /// </summary>
    private static void FollowLocal(Ability id, Player player, int style, float seconds)
    {
        var key = (player, style);
        if (attached.TryGetValue(key, out HeroEffect effect) && effect) effect.Release();
        if (!Plugin.FxEnabled && style != 4) return;
        GameObject go = new("Grimdark character effect");
        go.transform.SetParent(player.transform, false);
        HeroEffect created = go.AddComponent<HeroEffect>();
        created.Init(id, style, player.transform.position, player.transform.position, seconds, player);
        attached[key] = created;
    }
    internal static void Forget(Player player, int style, HeroEffect effect)
    {
        // The entry is removed only if it still points at this effect. This way a replaced effect
        // that releases later cannot remove its successor.
        if (player is not null && attached.TryGetValue((player, style), out HeroEffect current) && current == effect)
            attached.Remove((player, style));
    }
    internal static void Clear(Player player)
    {
        if (!player) return;
        // Covers styles 2 through 14 only. The loop counts style numbers instead of walking the
        // dictionary, so Release calling Forget cannot break the iteration.
        for (int style = 2; style <= 14; style++)
            if (attached.TryGetValue((player, style), out HeroEffect effect) && effect) effect.Release();
    }
    internal static void Detach(Player player)
    {
        if (!player) return;
        StopFollow(Plugin.Point, player.data.view.ViewID);
        if (PhotonNetwork.InRoom && !PhotonNetwork.OfflineMode)
            NetworkingManager.RPC_Others(typeof(HeroVisuals), nameof(StopFollow), Plugin.Point, player.data.view.ViewID);
        else Clear(player);
    }
    [UnboundRPC]
    private static void StopFollow(int point, int id)
    {
        // Only the point is checked, not Combat.Active, so clearing still works after combat has
        // ended. Here id is a ViewID.
        if (point == Plugin.Point) Clear(Combat.Find(id));
    }
    /// <summary>
    /// Accepts ability ids 0 to 149 and durations above 0 up to 10 seconds, and only while combat
    /// is active.
    /// </summary>
    private static bool Valid(int point, int id, float seconds) =>
        Combat.Active && point == Plugin.Point && id >= 0 && id < 150 &&
        seconds > 0f && seconds <= 10f;

    internal static void Sound(Ability id, Vector2 pos, float volume)
    {
        // The throttle is checked before the cache, so even a first-time build waits out the 0.065
        // s gap.
        if (!Plugin.FxEnabled || Time.unscaledTime < soundAfter) return;
        soundAfter = Time.unscaledTime + 0.065f;
        if (!sounds.TryGetValue(id, out AudioClip clip))
        {
            const int rate = 22050;
            // 5400 samples at 22050 Hz is about 0.245 s, which is why the source is destroyed
            // after 0.32 s.
            float[] data = new float[5400];
            int note = (int)id % 11;
            // For example, note 3 gives 186 Hz. The Lerp factor sweeps that from about 335 Hz down
            // to about 89 Hz over the clip.
            float frequency = 90f + note * 32f, phase = 0f;
            for (int i = 0; i < data.Length; i++)
            {
                float t = i / (float)data.Length;
                phase += Mathf.PI * 2f * frequency * Mathf.Lerp(1.8f, .48f, t) / rate;
                float vibrato = Mathf.Sin(phase * (1.47f + note * .06f)) * .37f;
                // A second partial at 2.13 times the phase adds colour. The envelope reaches full
                // level at t ≈ 0.026 and then falls off as (1 − t)^2.4.
                data[i] = (Mathf.Sin(phase + vibrato) + Mathf.Sin(phase * 2.13f) * .22f) *
                    Mathf.Min(1f, t * 38f) * Mathf.Pow(1f - t, 2.4f) * .42f;
            }
            clip = AudioClip.Create("Grimdark " + id, data.Length, 1, rate, false);
            clip.SetData(data, 0);
            sounds.Add(id, clip);
        }
        GameObject source = new("Grimdark audio") { transform = { position = pos } };
        AudioSource audio = source.AddComponent<AudioSource>();
        // A spatial blend of 0 plays the sound in 2D, so its loudness does not depend on where it
        // is placed.
        audio.spatialBlend = 0f;
        audio.PlayOneShot(clip, volume * Plugin.AudioLevel);
        UObject.Destroy(source, .32f);
    }

    internal static void Dispose()
    {
        foreach (AudioClip clip in sounds.Values) if (clip) UObject.Destroy(clip);
        sounds.Clear();
        if (material) UObject.Destroy(material);
    }
}

/// <summary>
/// One visual instance. It is either a free-standing cast effect or one parented to a holder
/// player, and it can change that player's sprites while it lives.
/// </summary>
public sealed class HeroEffect : MonoBehaviour
{
    private readonly List<LineRenderer> lines = [];
    /// <summary>
    /// Sprites disabled by style 4, together with the original colours of sprites faded by style
    /// 14. Both are restored on release or destruction.
    /// </summary>
    private readonly List<Renderer> hidden = [];
    private readonly Dictionary<SpriteRenderer, Color> translucent = [];
    private Color tint;
    private Player player;
    private float start, duration;
    private Vector2 from, to;
    /// <summary>
    /// The point is captured at Init. If Plugin.Point changes later, Update releases the effect.
    /// </summary>
    private int style, point;
    private bool released;

    internal void Init(Ability id, int type, Vector2 origin, Vector2 target, float life, Player holder = null)
    {
        player = holder; style = type; from = origin; to = target;
        start = Time.time; duration = life; point = Plugin.Point;
        // Styles 7 to 13 take BattleSystems.Colors entries 0 to 6, and every other style uses the
        // ability's tint.
        tint = type is >= 7 and <= 13 ? BattleSystems.Colors[type - 7] : HeroVisuals.Tint(id);
        if (type == 4 && holder)
            foreach (SpriteRenderer renderer in holder.GetComponentsInChildren<SpriteRenderer>())
                if (renderer.enabled)
                {
                    hidden.Add(renderer);
                    renderer.enabled = false;
                }
        if (type == 14 && holder)
            foreach (SpriteRenderer renderer in holder.GetComponentsInChildren<SpriteRenderer>())
                if (renderer.enabled && !translucent.ContainsKey(renderer))
                {
                    Color original = renderer.color;
                    translucent[renderer] = original;
                    // Alpha is scaled to 42%, so for example 1.0 becomes 0.42.
                    renderer.color = new(original.r, original.g, original.b, original.a * .42f);
                }
        // The sprite changes above happen even with effects off. Style 14 never draws lines.
        if (!Plugin.FxEnabled || !HeroVisuals.Material || type == 14) return;
        int count = type switch { 3 => 16, 5 => 4, _ => 3 };
        for (int i = 0; i < count; i++)
        {
            GameObject child = new("Energy contour");
            child.transform.SetParent(transform, false);
            LineRenderer line = child.AddComponent<LineRenderer>();
            line.sharedMaterial = HeroVisuals.Material;
            line.useWorldSpace = true;
            line.sortingOrder = type == 3 ? 13 : 31;
            line.numCapVertices = 2;
            lines.Add(line);
        }
        // Style 3 gets small sparks. Style 5, and styles 7 and above without a holder, get a cloud
        // whose radius comes from the distance, clamped to 0.45–4.5.
        if (type is 3 or 5 || type >= 7 && !holder)
            Dust(gameObject, tint, type != 3,
                Mathf.Clamp((target - origin).magnitude, .45f, 4.5f));
        // Runs Update once so the lines have positions on their first rendered frame.
        Update();
    }

    private static void Dust(GameObject root, Color color, bool cloud, float radius)
    {
        ParticleSystem system = root.AddComponent<ParticleSystem>();
        var main = system.main;
        main.simulationSpace = ParticleSystemSimulationSpace.World;
        main.loop = true;
        main.startLifetime = cloud ? 1.2f : .55f;
        main.startSpeed = cloud ? .45f : .7f;
        main.startSize = cloud ? new(.16f, .46f) : new(.05f, .13f);
        main.startColor = new Color(color.r, color.g, color.b, cloud ? .27f : .68f);
        main.maxParticles = cloud ? 25 : 16;
        var shape = system.shape;
        shape.shapeType = ParticleSystemShapeType.Circle;
        // For example, a radius of 4.5 gives a cloud circle of 2.88. Sparks always use 0.92.
        shape.radius = cloud ? radius * .64f : .92f;
        var emission = system.emission;
        // Emission is scaled by Plugin.EffectLevel, so a level of 0 emits nothing.
        emission.rateOverTime = (cloud ? 16f : 13f) * Plugin.EffectLevel;
        ParticleSystemRenderer dust = system.GetComponent<ParticleSystemRenderer>();
        dust.sharedMaterial = HeroVisuals.Material;
        dust.sortingOrder = cloud ? 11 : 14;
    }

    private void Update()
    {
        if (released) return;
        // life runs from 0 to 1 over the duration.
        float life = (Time.time - start) / duration;
        if (life >= 1f || point != Plugin.Point || !Combat.Active || (player is not null && !Combat.Alive(player))) { Release(); return; }
        // Attached effects centre on the holder's current position, and free ones on the origin.
        Vector2 center = player ? (Vector2)player.transform.position : from;
        // Stays at 1 until the last quarter, then fades linearly. For example, life 0.9 gives 0.4.
        float exit = Mathf.Min(1f, (1f - life) * 4f);
        for (int order = 0; order < lines.Count; order++)
        {
            LineRenderer line = lines[order];
            line.startColor = tint * new Color(1, 1, 1, exit * (order == 0 ? .9f : .58f));
            line.endColor = Color.Lerp(tint, Color.white, .65f) * new Color(1, 1, 1, exit * .65f);
            if (style == 1)
            {
                const int points = 11;
                line.positionCount = points;
                Vector2 normal = Vector2.Perpendicular((to - from).normalized);
                for (int i = 0; i < points; i++)
                {
                    float p = i / (float)(points - 1), bell = Mathf.Sin(p * Mathf.PI);
                    line.SetPosition(i, Vector2.Lerp(from, to, p) + normal * bell *
                        (order == 0 ? 0 : Mathf.Sin(i * 1.9f + life * 4f + order) * .28f + (order - 1.5f) * .28f));
                }
                line.startWidth = (order == 0 ? .26f : .085f) * exit;
                line.endWidth = .045f * exit;
            }
            else if (style == 3)
            {
                // Sixteen arcs, eight mirrored to each side. Each rank shortens the reach: rank 0
                // reaches x = 2.75 and rank 7 reaches 1.805.
                float side = order < 8 ? -1 : 1;
                int rank = order % 8;
                float shimmer = Mathf.Sin(Time.time * 9f) * .32f;
                line.positionCount = 8;
                for (int point = 0; point < 8; point++)
                {
                    float gather = point / 7f;
                    Vector2 at = new(side * gather * (2.75f - rank * .135f),
                        Mathf.Sin(gather * 1.7f) * (1.5f + shimmer) - rank * .21f * gather - gather * gather * .45f);
                    line.SetPosition(point, center + at);
                }
                line.startWidth = .14f; line.endWidth = .018f;
            }
            else
            {
                // Ring of 25 points where the last repeats the first angle, closing the loop. An
                // attached ring pulses around 1.1. Style 5 grows from 28% to full by life 0.4, and
                // style 8 when free grows from 64% to full by about 0.77. Other free styles of 7
                // and up stay at full size, and the rest grow from 30% to 100%.
                float maxR = player ? 1.1f : Mathf.Clamp((to - from).magnitude, .65f, 9f);
                float radius = style == 5
                    ? maxR * Mathf.Lerp(.28f, 1f, Mathf.Min(1f, life * 2.5f))
                    : style >= 7 && !player ? maxR * (style == 8 ? Mathf.Lerp(.64f, 1f, Mathf.Min(1f, life * 1.3f)) : 1f)
                    : player ? maxR + .12f * Mathf.Sin(Time.time * 6 + order)
                    : maxR * Mathf.Lerp(.3f, 1f, life);
                line.positionCount = 25;
                for (int point = 0; point < 25; point++)
                {
                    float angle = (point * Mathf.PI * 2 / 24f) + order * .44f;
                    // Styles 5 and 7 and up get a wavy edge with style − 2 lobes (5 for style 5,
                    // 11 for style 13). The others are offset 0.08 per order into nested rings.
                    float bulge = style == 5 || style >= 7
                        ? Mathf.Sin(angle * (style >= 7 ? style - 2 : 5) + Time.time * 3 + order) * .2f : .08f * order;
                    line.SetPosition(point, center + new Vector2(Mathf.Cos(angle), Mathf.Sin(angle)) * (radius + bulge));
                }
                line.startWidth = line.endWidth = style == 5 ? .1f * exit : .075f * exit;
            }
        }
    }

    internal void Release()
    {
        // Safe to call more than once. The Destroy below triggers OnDestroy, which then returns
        // early because released is already set.
        if (released) return; released = true;
        foreach (Renderer renderer in hidden) if (renderer) renderer.enabled = true;
        hidden.Clear();
        foreach (var original in translucent) if (original.Key) original.Key.color = original.Value;
        translucent.Clear();
        HeroVisuals.Forget(player, style, this);
        Destroy(gameObject);
    }
    private void OnDestroy()
    {
        // Covers destruction without Release, for example along with the holder. It re-enables
        // hidden sprites, restores faded colours and unregisters the effect.
        if (released) return;
        foreach (Renderer renderer in hidden) if (renderer) renderer.enabled = true;
        foreach (var original in translucent) if (original.Key) original.Key.color = original.Value;
        HeroVisuals.Forget(player, style, this);
    }
}
