/*
 * Routes hero ability effects between Photon clients and hooks the game's damage, healing,
 * blocking, movement, knockback and shooting so that a per-player CombatState can adjust them. It
 * also builds a TextMeshPro font asset from embedded resources. Combat applies stasis and bonus
 * damage directly when this client owns the target, and otherwise sends an RPC that the target's
 * owner checks again before applying. ApplyBonus sets Periodic and Secondary only while it calls
 * DoDamage, so DamageHook can tell periodic hits from others. Each Harmony hook looks up
 * CombatState on the patched component and leaves the game's behaviour alone when none is
 * attached.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Photon.Pun;
using UnityEngine;
using UnboundLib;
using UnboundLib.GameModes;
using UnboundLib.Networking;

namespace CyroTix
{
 internal static class Combat
 {
  /// <summary>
  /// Shared buffer for wall linecasts, reused by every FindWall call so the common case allocates
  /// nothing.
  /// </summary>
  private static readonly RaycastHit2D[] wallHits = new RaycastHit2D[16];
  private static readonly int wallMask = LayerMask.GetMask("Default", "IgnorePlayer");
  /// <summary>
  /// Counts ApplyBonus calls currently inside DoDamage; Secondary is true while any of them is
  /// running.
  /// </summary>
  private static int secondaryDepth;
  internal static bool Periodic { get; private set; }
  internal static bool Secondary => secondaryDepth != 0;
  internal static bool Active => Plugin.InBattle || GameModeManager.CurrentHandler?.Name == "Sandbox";
  /// <summary>
  /// A null or destroyed player is never alive, and neither is a respawning player or one with
  /// negative health, even if the dead flag is false.
  /// </summary>
  internal static bool Alive(Player player) => player ? player.data != null && player.data.isPlaying && !player.data.dead && !player.data.healthHandler.isRespawning && player.data.health >= 0f : false;
  /// <summary>
  /// With no room, or in offline mode, every player counts as locally owned, so every effect is
  /// applied directly and no RPC is sent.
  /// </summary>
  internal static bool Owns(Player player) => player && (PhotonNetwork.CurrentRoom == null || PhotonNetwork.OfflineMode || player.data.view.IsMine);
  internal static bool Enemy(Player a, Player b) => a && b && a != b && a.teamID != b.teamID;
  /// <summary>
  /// Returns the existing CombatState or adds one, so this method never puts a second one on the
  /// same player.
  /// </summary>
  internal static CombatState Attach(Player player) { CombatState state = player.GetComponent<CombatState>(); return state ? state : player.gameObject.AddComponent<CombatState>(); }
  internal static void Invalidate(Player player, Ability ability) { if (player) player.GetComponent<CombatState>()?.Invalidate(ability); }
  internal static void ClearPlayers()
  {
   if (!PlayerManager.instance) return;
   foreach (Player player in PlayerManager.instance.players) if (player) player.GetComponent<CombatState>()?.ResetState(true);
  }
  /// <summary>
  /// Compares squared distance with radius squared. With radius 3, an enemy at offset (2, 2) gives
  /// 8 ≤ 9 and is kept, while one at (3, 1) gives 10 and is dropped. Allies, the source, dead
  /// players and anyone behind a wall are left out, and without a PlayerManager the list is empty.
  /// </summary>
  internal static List<Player> Nearby(Player source, Vector2 center, float radius)
  {
   List<Player> result = new List<Player>();
   if (!PlayerManager.instance) return result;
   foreach (Player player in PlayerManager.instance.players)
    if (Enemy(source, player) && Alive(player) && ((Vector2)player.transform.position - center).sqrMagnitude <= radius * radius && Visible(center, player)) result.Add(player);
   return result;
  }
  internal static bool Visible(Vector2 from, Player target)
  {
   return !FindWall(from, target.transform.position).collider;
  }
  /// <summary>
  /// Returns the first reported hit that is a solid collider not belonging to a player. Otherwise
  /// it returns a default hit whose collider is null, which Visible reads as a clear line.
  /// </summary>
  internal static RaycastHit2D FindWall(Vector2 from, Vector2 to)
  {
   int count = Physics2D.LinecastNonAlloc(from, to, wallHits, wallMask);
   RaycastHit2D[] hits = wallHits;
   // A buffer filled to all 16 slots may have dropped hits, so the cast is repeated with the
   // allocating call to get every hit.
   if (count == wallHits.Length) { hits = Physics2D.LinecastAll(from, to, wallMask); count = hits.Length; }
   for (int i = 0; i < count; i++)
   {
    Collider2D collider = hits[i].collider;
    if (collider && !collider.isTrigger && !collider.GetComponentInParent<Player>()) return hits[i];
   }
   return default;
  }
  internal static Player Find(int viewId)
  {
   PhotonView view = PhotonView.Find(viewId);
   return view ? view.GetComponent<Player>() : null;
  }
  internal static void Pull(Player source, Player target, Vector2 center, float force)
  {
   if (!Enemy(source, target) || !Alive(target)) return;
   // The direction is normalised, so the impulse has size force whatever the distance. A target
   // exactly at the center gets a zero vector and is not pulled.
   target.data.healthHandler.CallTakeForce((center - (Vector2)target.transform.position).normalized * force, ForceMode2D.Impulse, true, false, .1f);
  }
  internal static void ApplyStasis(Player source, Player target, Ability id, float slow, float freeze)
  {
   // Only the source's owner starts stasis, and a blocking target is immune. The effect itself is
   // applied by the target's owner: here if that is this client, otherwise through ReceiveStasis.
   if (!Active || !Owns(source) || !Alive(target) || !Enemy(source, target) || target.data.block.IsBlocking()) return;
   // The third argument is .24 for Trazyn and 0 for every other ability.
   if (Owns(target)) Attach(target).Stasis(slow, freeze, id == Ability.Trazyn ? .24f : 0f);
   else NetworkingManager.RPC(typeof(Combat), nameof(ReceiveStasis), Plugin.Point, source.data.view.ViewID, target.data.view.ViewID, (int)id, slow, freeze);
   // The visual is attached on this client whether the effect was applied here or sent, and it is
   // given the larger of the slow and freeze values.
   HeroVisuals.Attach(id, target, 6, Mathf.Max(slow, freeze));
  }
  [UnboundRPC]
  private static void ReceiveStasis(int point, int sourceId, int targetId, int id, float slow, float freeze)
  {
   // The checks are written as !(x >= 0) so that NaN fails them. Messages with a different
   // Plugin.Point are dropped, as are a slow outside 0–4 and a freeze outside 0–2.
   if (!Active || point != Plugin.Point || !(slow >= 0f) || !(slow <= 4f) || !(freeze >= 0f) || !(freeze <= 2f)) return;
   Player source = Find(sourceId), target = Find(targetId);
   if (Owns(target) && Alive(target) && Enemy(source, target) && !target.data.block.IsBlocking()) Attach(target).Stasis(slow, freeze, id == (int)Ability.Trazyn ? .24f : 0f);
  }
  internal static void Bonus(Player source, Player target, float damage, Ability ability, float push = 0f, bool periodic = false, bool scale = true)
  {
   if (!Active || !Alive(target) || !Enemy(source, target) || damage <= 0f) return;
   // Only the source's owner scales, using its own CombatState, and only for abilities that have a
   // HeroRule; damage and push get the same multiplier.
   if (scale && Owns(source)) { CombatState state = source.GetComponent<CombatState>(); if (state != null && HeroRules.TryGet(ability, out HeroRule rule)) { float multiplier = state.SpecialPower(ability); damage *= multiplier; push *= multiplier; } }
   // These caps match the bounds ReceiveBonus enforces, so a scaled hit is not rejected by the
   // receiver. For example, 30 damage at multiplier 2 becomes 60, then 48.
   damage = Mathf.Min(damage, 48f);
   push = Mathf.Min(push, 14f);
   if (Owns(target)) { ApplyBonus(source, target, damage, ability, push, periodic); return; }
   NetworkingManager.RPC(typeof(Combat), nameof(ReceiveBonus), Plugin.Point, source.data.view.ViewID, target.data.view.ViewID, damage, (int)ability, push, periodic);
  }
  [UnboundRPC]
  private static void ReceiveBonus(int point, int sourceId, int targetId, float damage, int ability, float push, bool periodic)
  {
   // Besides a stale point, this drops ability values outside 0–149, non-positive or NaN damage,
   // and damage or push above the caps Bonus applies.
   if (!Active || point != Plugin.Point || ability < 0 || ability >= 150 || !(damage > 0f) || !(damage <= 48f) || !(push >= 0f) || !(push <= 14f)) return;
   Player source = Find(sourceId), target = Find(targetId);
   if (Owns(target) && Alive(target) && Enemy(source, target)) ApplyBonus(source, target, damage, (Ability)ability, push, periodic);
  }
  private static void ApplyBonus(Player source, Player target, float damage, Ability ability, float push, bool periodic)
  {
   // Blocking is checked on the client that applies the hit, so the sender's view of the target
   // does not decide it.
   if (target.data.block.IsBlocking()) return;
   Vector2 direction = ((Vector2)target.transform.position - (Vector2)source.transform.position).normalized;
   // A zero direction would make direction * damage a zero vector and deal nothing, so a source
   // and target at the same point fall back to up.
   if (direction == Vector2.zero) direction = Vector2.up;
   float old = target.data.health;
   // Periodic and the depth counter are set before DoDamage so DamageHook can read them. They are
   // restored in finally, so an exception or a nested call leaves the outer values as they were.
   bool oldPeriodic = Periodic;
   Periodic = periodic;
   secondaryDepth++;
   try
   {
    // The damage colour comes from the faction of the card spec found at the ability's enum value.
    Color color = Cards.Palette[Cards.Specs[(int)ability].Faction];
    target.data.healthHandler.DoDamage(direction * damage, target.transform.position, color, null, source, false, true, false);
    // Visuals and push follow only when health dropped or the target died, so a hit that was
    // cancelled shows nothing. The push is skipped when the hit was fatal.
    if (target.data.health < old || target.data.dead) { Visuals.Broadcast(ability, target.transform.position, .75f); if (push > 0f && Alive(target)) target.data.healthHandler.CallTakeForce(direction * push, ForceMode2D.Impulse, true, false, .1f); }
   }
   finally { secondaryDepth--; Periodic = oldPeriodic; }
  }
 }

 [HarmonyLib.HarmonyPatch(typeof(HealthHandler), nameof(HealthHandler.DoDamage))]
 internal static class DamageHook
 {
  /// <summary>
  /// __state carries pre-hit health to Postfix, and -1 means nothing is charged. Health removal,
  /// near-zero damage, dead or unowned players and blocked hits (unless ignoreBlock is set) pass
  /// through unchanged.
  /// </summary>
  private static void Prefix(HealthHandler __instance, ref Vector2 damage, Player damagingPlayer, bool healthRemoval, bool lethal, bool ignoreBlock, out float __state)
  {
   __state = -1f;
   if (!Combat.Active || healthRemoval || damage.sqrMagnitude < .0001f) return;
   Player player = __instance.GetComponent<Player>();
   if (!Combat.Alive(player) || !Combat.Owns(player) || (!ignoreBlock && player.data.block.IsBlocking())) return;
   CombatState state = player.GetComponent<CombatState>();
   // Only non-periodic damage from an enemy records health for charging, but Incoming reshapes
   // every hit that reaches this point.
   if (state != null) { if (!Combat.Periodic && Combat.Enemy(damagingPlayer, player)) __state = player.data.health; damage = state.Incoming(damage, damagingPlayer, lethal); }
  }
  private static void Postfix(HealthHandler __instance, float __state)
  {
   if (__state <= 0f) return;
   CombatState state = __instance.GetComponent<CombatState>();
   // The charge is the health actually lost after all modifiers: 100 before and 70 after gives 30.
   if (state != null) state.ChargeFromDamage(__state - state.Player.data.health);
  }
 }
 [HarmonyLib.HarmonyPatch(typeof(HealthHandler), nameof(HealthHandler.Heal))]
 internal static class DecayHealingHook
 {
  /// <summary>
  /// __0 is Heal's first argument. Positive heals are scaled only while the state is Acting, so a
  /// heal of 20 with a HealingFactor of .5 restores 10.
  /// </summary>
  private static void Prefix(HealthHandler __instance, ref float __0)
  {
   CombatState state = __instance.GetComponent<CombatState>();
   if (state != null && state.Acting && __0 > 0f) __0 *= state.HealingFactor;
  }
 }
 [HarmonyLib.HarmonyPatch(typeof(Block), "TryBlock")]
 internal static class ActiveBlockHook
 {
  /// <summary>
  /// Returning false skips TryBlock entirely, so a frozen player cannot block. Otherwise the press
  /// is recorded before the game's own block runs.
  /// </summary>
  private static bool Prefix(Block __instance)
  {
   CombatState state = __instance.GetComponent<CombatState>();
   if (!state) return true;
   if (state.Frozen) return false;
   state.BlockPressed();
   return true;
  }
 }
 [HarmonyLib.HarmonyPatch(typeof(PlayerVelocity), "FixedUpdate")]
 internal static class HeroMoveHook
 {
  /// <summary>
  /// ___velocity is the component's private velocity field passed by reference, so Drive can change
  /// it before FixedUpdate uses it this step.
  /// </summary>
  private static void Prefix(PlayerVelocity __instance, ref Vector2 ___velocity)
  {
   CombatState state = __instance.GetComponent<CombatState>();
   if (state != null) state.Drive(ref ___velocity);
  }
 }
 [HarmonyLib.HarmonyPatch(typeof(HealthHandler), "TakeForce")]
 internal static class KnockbackHook
 {
  private static void Prefix(HealthHandler __instance, ref Vector2 force)
  {
   CombatState state = __instance.GetComponent<CombatState>();
   // Scales all knockback that reaches TakeForce for this player: a Resistance of 1 leaves it
   // unchanged and 0 cancels it.
   if (state != null) force *= state.Resistance();
  }
 }
 [HarmonyLib.HarmonyPatch(typeof(Gun), "Attack")]
 internal static class HeroShotHook
 {
  private static bool Prefix(Gun __instance, ref float damageM)
  {
   // A player without CombatState shoots normally, while a frozen player's attack is cancelled.
   if (!__instance.player || __instance.player.GetComponent<CombatState>() is not { } state) return true;
   if (state.Frozen) return false;
   // The three factors multiply together: 1.5 × 1.2 × 1 raises a damageM of 1 to 1.8.
   if (state.Acting) damageM *= state.ShotMultiplier() * state.FormationDamage * state.WarpDamage;
   return true;
  }
  private static void Postfix(Gun __instance, bool __result)
  {
   // When the prefix cancels the attack, __result stays false, so only attacks that went through
   // are counted.
   if (__result && __instance.player) __instance.player.GetComponent<CombatState>()?.SuccessfulShot();
  }
 }
 [HarmonyLib.HarmonyPatch(typeof(Gun), nameof(Gun.usedCooldown), HarmonyLib.MethodType.Getter)]
 internal static class HeroRateHook
 {
  private static void Postfix(Gun __instance, ref float __result)
  {
   // A lower cooldown means faster fire. For example, 0.5 with boosting, a FormationRate of 1.25
   // and a ShockRate of 1 gives 0.5 × .75 / 1.25 = 0.3.
   if (__instance.player && __instance.player.GetComponent<CombatState>() is { Acting: true } state)
    __result *= (state.Boosting ? .75f : 1f) / state.FormationRate * state.ShockRate;
  }
 }
 internal static class CyrillicFont
 {
  internal const string Alphabet = "АБВГДЕЁЖЗИЙКЛМНОПРСТУФХЦЧШЩЪЫЬЭЮЯ" + "абвгдеёжзийклмнопрстуфхцчшщъыьэюя";
  private static Material material;
  private static Texture2D texture;
  /// <summary>
  /// Reads glyph metrics from an embedded CSV and the atlas from an embedded PNG, then fills a
  /// static TMP_FontAsset. The first CSV line holds point size, ascent, descent and line height.
  /// Each later line holds a code point; atlas x, y, width and height; then bearing x, bearing y
  /// and advance.
  /// </summary>
  internal static TMPro.TMP_FontAsset Build()
  {
   var glyphs = new List<UnityEngine.TextCore.Glyph>();
   var characters = new List<TMPro.TMP_Character>();
   UnityEngine.TextCore.FaceInfo face;
   using (var stream = typeof(CyrillicFont).Assembly.GetManifestResourceStream("Grimdark.Cyrillic.Csv"))
   using (var reader = new System.IO.StreamReader(stream))
   {
    string[] p = reader.ReadLine().Split(',');
    float pointSize = Number(p[0]), ascent = Number(p[1]), descent = Number(p[2]);
    face = new UnityEngine.TextCore.FaceInfo { familyName = "DejaVu Sans", styleName = "Regular", pointSize = (int)pointSize,
     scale = 1f, lineHeight = Number(p[3]), ascentLine = ascent, capLine = pointSize * .74f,
     meanLine = pointSize * .55f, baseline = 0f, descentLine = -descent, tabWidth = pointSize * 1.4f,
     superscriptSize = .5f, subscriptSize = .5f, underlineOffset = -2f, underlineThickness = 1.6f,
     strikethroughOffset = pointSize * .26f };
    for (string line; (line = reader.ReadLine()) != null;)
    {
     string[] v = line.Split(',');
     uint codePoint = uint.Parse(v[0], System.Globalization.CultureInfo.InvariantCulture);
     var rect = new UnityEngine.TextCore.GlyphRect((int)Number(v[1]), (int)Number(v[2]), (int)Number(v[3]), (int)Number(v[4]));
     // The glyph index is set to the code point itself, and every glyph sits on atlas 0 at scale
     // 1.
     var glyph = new UnityEngine.TextCore.Glyph(codePoint, new UnityEngine.TextCore.GlyphMetrics(rect.width, rect.height, Number(v[5]), Number(v[6]), Number(v[7])), rect, 1f, 0);
     glyphs.Add(glyph);
     characters.Add(new TMPro.TMP_Character(codePoint, glyph));
    }
   }
   using (var stream = typeof(CyrillicFont).Assembly.GetManifestResourceStream("Grimdark.Cyrillic.Png"))
   using (var buffer = new System.IO.MemoryStream())
   {
    stream.CopyTo(buffer);
    // The last constructor argument makes the texture linear, so distance values are not
    // gamma-converted. LoadImage resizes it from 2×2, and passing true frees the CPU-side copy.
    texture = new Texture2D(2, 2, TextureFormat.RGBA32, false, true);
    if (!texture.LoadImage(buffer.ToArray(), true)) throw new System.IO.InvalidDataException("Unable to decode the Cyrillic character atlas.");
   }
   texture.name = "Grimdark DejaVu Cyrillic";
   texture.wrapMode = TextureWrapMode.Clamp;
   texture.filterMode = FilterMode.Bilinear;
   // When the named shader cannot be found, the shader of TextMeshPro's default font asset is used
   // instead.
   Shader shader = Shader.Find("TextMeshPro/Distance Field") ?? TMPro.TMP_Settings.defaultFontAsset?.material?.shader;
   if (!shader) throw new System.InvalidOperationException("TextMeshPro distance-field shader is unavailable.");
   material = new Material(shader) { mainTexture = texture };
   material.SetFloat("_TextureWidth", texture.width);
   material.SetFloat("_TextureHeight", texture.height);
   material.SetFloat("_GradientScale", 6f);
   material.SetFloat("_WeightNormal", 0f);
   material.SetFloat("_WeightBold", .25f);
   var asset = ScriptableObject.CreateInstance<TMPro.TMP_FontAsset>();
   asset.name = "Grimdark Cyrillic";
   asset.material = material;
   asset.atlasTextures = new[] { texture };
   asset.atlasPopulationMode = TMPro.AtlasPopulationMode.Static;
   asset.fallbackFontAssetTable = new List<TMPro.TMP_FontAsset>();
   // These fields are written by reflection through Set. ReadFontAssetDefinition then builds its
   // lookups from them, so it must come after all of them.
   Set(asset, "m_Version", "1.1.0");
   Set(asset, "m_FaceInfo", face);
   Set(asset, "m_GlyphTable", glyphs);
   Set(asset, "m_CharacterTable", characters);
   Set(asset, "m_AtlasWidth", texture.width);
   Set(asset, "m_AtlasHeight", texture.height);
   Set(asset, "m_AtlasPadding", 5);
   asset.ReadFontAssetDefinition();
   return asset;
  }
  /// <summary>
  /// Invariant culture makes a decimal point parse the same under any system locale.
  /// </summary>
  private static float Number(string value) => float.Parse(value, System.Globalization.CultureInfo.InvariantCulture);
  private static void Set(TMPro.TMP_FontAsset asset, string field, object value) => HarmonyLib.AccessTools.Field(typeof(TMPro.TMP_FontAsset), field).SetValue(asset, value);
  /// <summary>
  /// Destroys only the material and texture held in the static fields; the asset returned by Build
  /// is not touched.
  /// </summary>
  internal static void Dispose()
  {
   if (material) UnityEngine.Object.Destroy(material);
   if (texture) UnityEngine.Object.Destroy(texture);
  }
 }
}
