/*
 * Spawns short-lived illusions that copy a player's sprite, circle around them and regularly emit
 * a hero visual along the player's aim. The owner calls Create, which spawns a copy locally and,
 * when online, asks the other clients to spawn matching copies through Receive. Each copy then
 * runs its own Update, and only the owner's copy emits.
 */
using System.Linq;
using HarmonyLib;
using UnityEngine;
using UnboundLib;
using UnboundLib.Networking;

namespace CyroTix
{
 public sealed class EternalActor : MonoBehaviour
 {
  private Player source; private Ability hero; private int point; private int index; private float start, end, next; private Vector2 spawn; private SpriteRenderer image;
  internal bool Live => this && Time.time < end;
  internal Vector2 Position => transform.position;
  internal static EternalActor Create(Player source, Ability id, ActorRole role, Vector2 center, int index, float life) { var a = Spawn(source, id, center, index, life); if (Plugin.Online) NetworkingManager.RPC_Others(typeof(EternalActor), nameof(Receive), Plugin.Point, source.data.view.ViewID, (int)id, center, index, life); return a; }
  /// <summary>
  /// Accepts only index 0–2, a life in (0, 12] and two ability values, and spawns only for a live
  /// player this client does not own.
  /// </summary>
  [UnboundRPC] private static void Receive(int point, int view, int ability, Vector2 center, int index, float life) { if (point != Plugin.Point || !Combat.Active || index < 0 || index > 2 || !(life > 0f) || !(life <= 12f) || ability is not (100 or 102)) return; var p = Combat.Find(view); if (Combat.Alive(p) && !Combat.Owns(p)) Spawn(p, (Ability)ability, center, index, life); }
  private static EternalActor Spawn(Player source, Ability id, Vector2 center, int index, float life)
  {
   var go = new GameObject("Grimdark Harlequin illusion"); go.transform.position = center;
   var a = go.AddComponent<EternalActor>(); a.source = source; a.hero = id; a.point = Plugin.Point; a.index = index; a.spawn = center; a.start = Time.time; a.end = Time.time + life; a.image = go.AddComponent<SpriteRenderer>(); a.image.sortingOrder = 16;
   // Copies the largest enabled sprite wider than .4 units so the illusion looks like the player,
   // and falls back to EchoSprite when there is none.
   var repeatedSprite = source.GetComponentsInChildren<SpriteRenderer>().Where(s=>s.enabled && s.sprite && s.bounds.size.x>.4f).OrderByDescending(s=>s.bounds.size.x*s.bounds.size.y).FirstOrDefault();
   if (repeatedSprite) { a.image.sprite=repeatedSprite.sprite; go.transform.localScale=repeatedSprite.transform.lossyScale; } else a.image.sprite = Visuals.EchoSprite(id);
   return a;
  }
  private void Update()
  {
   if (!Live || !Combat.Active || point != Plugin.Point || !Combat.Alive(source)) { Expire(); return; }
   float t = Time.time - start; Vector2 current = transform.position;
   // t * .7 % 2 switches the orbit centre between the player and the spawn point about every 1.43
   // s. The radius is 1.5 for index 0 and 2.26 for index 2, and each index shifts the phase by 2.1
   // radians.
   Vector2 target = (t * .7f % 2f < 1f ? (Vector2)source.transform.position : spawn) + new Vector2(Mathf.Cos(t*2.25f + index*2.1f), Mathf.Sin(t*2.25f + index*2.1f)) * (1.5f + .38f*index);
   Vector2 step = Vector2.MoveTowards(current, target, Time.deltaTime * 6f);
   // The illusion moves at most 6 units per second and stays where it is when a wall lies on the
   // step.
   if (!Combat.FindWall(current, step).collider) transform.position=step;
   Color color = Color.Lerp(Color.HSVToRGB(Mathf.Repeat(t*.3f + index*.2f, 1f), .55f,1f), Color.white, .35f); color.a = .58f + .24f * Mathf.Sin(t*6f+index); image.color = color;
   if (!Combat.Owns(source) || Time.time < next) return;
   this.next = Time.time + .67f;
   var state = Combat.Attach(source);
   HeroVisuals.Emit(hero, Position, Position + state.Aim*3.4f, 1, .12f);
  }
  /// <summary>
  /// Zeroing end makes Live false at once, before the deferred Destroy takes effect.
  /// </summary>
  internal void Expire() { end = 0; Destroy(gameObject); }
 }
}
