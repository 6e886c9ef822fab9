/*
 * Borrows projectile descriptors from the game's own cards and attaches them to hero shots, then
 * adjusts how those borrowed effects behave. The gun patch finds the card for a hero's effect by
 * name and caches the matching descriptors in static arrays. It appends them only while
 * ApplyProjectileStats runs and restores the gun afterwards. The other patches read markers on the
 * projectile (CharacterRound flags, RoundOwnedEffect) to retarget ricochets, block thruster hits
 * on non-enemies, cap thruster force, and tune or pause steering. The thruster cache is shared:
 * the friendly-fire patch does nothing until the gun patch has filled it.
 */
using System;
using System.Linq;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using BepInEx;
using HarmonyLib;
using InControl;
using Photon.Pun;
using Photon.Realtime;
using UnboundLib;
using UnboundLib.Cards;
using UnboundLib.GameModes;
using UnboundLib.Networking;
using UnboundLib.Utils;
using UnboundLib.Utils.UI;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace CyroTix
{
internal static class VanillaProjectileCards{
/// <summary>
/// Static caches shared by every gun and player; each stays null until a lookup finds matching
/// descriptors, and nothing here clears it.
/// </summary>
private static ObjectsToSpawn[] remote,drill,targetBounce,thruster,grow,trickster;
private static float retryRemote,retryDrill,retryBounce,retryThruster,retryGrow,retryTrickster;
internal static bool UsesTargetBounce(Ability id){return id is Ability.DeathJester or Ability.Khaine;}
internal static bool UsesThruster(Ability id){return id is Ability.Vulkan or Ability.Ghazghkull;}
/// <summary>
/// DarkAgeHumanity drills only in form 1; the other three heroes drill in any form.
/// </summary>
private static bool UsesDrill(Ability id,int form){return id==Ability.DarkAgeHumanity&&form==1||id is Ability.Imotekh or Ability.SilentKing or Ability.Karamazov;}
/// <summary>
/// The checks run in order and the first match wins; heroes without a borrowed effect get an empty
/// string. Passing form 0 means the drill text is returned only for the three heroes that drill in
/// every form.
/// </summary>
internal static string Describe(Ability id){
if(UsesTargetBounce(id))return Localization.Text("Штатный Target Bounce: один рикошет с перенаведением на видимого противника.","Native Target Bounce: one ricochet retargets a visible enemy.");
if(UsesThruster(id))return Localization.Text("Штатный Thruster: при попадании заряд прикрепляется к цели и продолжает толкать её.","Native Thruster: on impact the charge attaches and keeps pushing the target.");
if(id==Ability.Perturabo)return Localization.Text("Grow усиливает заряд в полёте. При касательном подходе к стене заряд один раз меняет курс вдоль неё.","Native Grow strengthens the siege round as it travels.");
if(id==Ability.Solitaire)return Localization.Text("Штатный Trickster добавляет до двух рикошетов к танцующей траектории.","Native Trickster adds up to two bounces to the dancing trajectory.");
if(UsesDrill(id,0))return Localization.Text("Штатный Drill Ammo позволяет пробивать препятствия до исчерпания заряда.","Native Drill Ammo penetrates terrain until its drilling budget is exhausted.");
return"";
}
internal static bool UsesRemote(Ability id,int techForm,int darkForm){return id is Ability.Magnus or Ability.Tzeentch or Ability.Shadowsun or Ability.Orikan or Ability.Malcador||id==Ability.DarkAgeHumanity&&techForm>=2||id==Ability.DarkKing&&darkForm==3;}
/// <summary>
/// Matches when the descriptor's projectile attachment or effect holds a T anywhere below it,
/// inactive children included; a null descriptor never matches.
/// </summary>
private static bool Contains<T>(ObjectsToSpawn descriptor) where T:Component{return descriptor!=null&&(descriptor.AddToProjectile&&descriptor.AddToProjectile.GetComponentInChildren<T>(true)||descriptor.effect&&descriptor.effect.GetComponentInChildren<T>(true));}
/// <summary>
/// Example: a call at unscaled time 10 that fails sets retry to 11, so every call before 11 returns
/// null without searching.
/// </summary>
private static ObjectsToSpawn[] Find<T>(string title,ref ObjectsToSpawn[] cached,ref float retry) where T:Component{
if(cached!=null)return cached;
if(Time.unscaledTime<retry)return null;
// The retry moment is set before the checks below, so every failed path waits one second,
// including a missing CardChoice.
retry=Time.unscaledTime+1f;
if(!CardChoice.instance)return null;
// Card names are compared without regard to case, and GrimdarkCard cards are skipped, so only a
// vanilla card with a Gun can match.
CardInfo card=CardChoice.instance.cards.FirstOrDefault(candidate=>candidate&&string.Equals(candidate.cardName,title,StringComparison.InvariantCultureIgnoreCase)&&!candidate.GetComponent<GrimdarkCard>()&&candidate.GetComponent<Gun>());
if(!card)return null;
ObjectsToSpawn[] found=(card.GetComponent<Gun>().objectsToSpawn??Array.Empty<ObjectsToSpawn>()).Where(Contains<T>).ToArray();
// A card with no matching descriptors leaves the cache null, so the search is repeated after the
// next retry moment.
if(found.Length>0)cached=found;
return cached;
}
/// <summary>
/// For NativeRicochet rounds, picks the nearest player that Combat.Nearby returns within 32 units
/// of a point 0.12 units off the surface along the hit normal. It skips the game's own search and
/// yields null when nobody is near.
/// </summary>
[HarmonyPatch(typeof(BounceEffectRetarget),nameof(BounceEffectRetarget.FindTarget))]private static class EnemyRicochet{private static bool Prefix(BounceEffectRetarget __instance,HitInfo hit,ref Player __result){var round=__instance.GetComponentInParent<CharacterRound>();if(!round||!round.NativeRicochet)return true;var owner=__instance.GetComponentInParent<ProjectileHit>();if(!owner||!owner.ownPlayer)return true;Vector2 impact=(Vector2)__instance.transform.position+hit.normal*0.12f;__result=Combat.Nearby(owner.ownPlayer,impact,32f).OrderBy(player=>((Vector2)player.transform.position-impact).sqrMagnitude).FirstOrDefault();return false;}}
/// <summary>
/// Acts only on descriptors from the cached thruster array. The prefix spawns nothing when a
/// NativeThruster round hits a player who is not the owner's enemy. The postfix tags each spawned
/// object with RoundOwnedEffect, and the force cap below relies on that tag.
/// </summary>
[HarmonyPatch(typeof(ObjectsToSpawn),nameof(ObjectsToSpawn.SpawnObject),typeof(Transform),typeof(HitInfo),typeof(ObjectsToSpawn),typeof(HealthHandler),typeof(PlayerSkin),typeof(float),typeof(SpawnedAttack),typeof(bool))]private static class ThrusterFriendlyFire{private static bool Prefix(Transform spawnerTransform,ObjectsToSpawn objectToSpawn,HealthHandler playerHealth,ref GameObject[] __result){if(!spawnerTransform||!playerHealth||thruster==null||Array.IndexOf(thruster,objectToSpawn)<0)return true;var owner=spawnerTransform.GetComponentInParent<ProjectileHit>();var hitPlayer=playerHealth.GetComponentInParent<Player>();var round=owner?owner.GetComponent<CharacterRound>():null;if(!round||!round.NativeThruster||!hitPlayer||Combat.Enemy(owner.ownPlayer,hitPlayer))return true;__result=Array.Empty<GameObject>();return false;}private static void Postfix(Transform spawnerTransform,ObjectsToSpawn objectToSpawn,GameObject[] __result){if(!spawnerTransform||thruster==null||Array.IndexOf(thruster,objectToSpawn)<0||__result==null)return;var round=spawnerTransform.GetComponentInParent<CharacterRound>();if(!round||!round.NativeThruster)return;foreach(var child in __result)if(child&&!child.GetComponent<RoundOwnedEffect>())child.AddComponent<RoundOwnedEffect>();}}
[HarmonyPatch(typeof(Thruster),"Start")]private static class LimitIntegratedThruster{private static void Postfix(Thruster __instance){if(__instance.GetComponent<RoundOwnedEffect>())__instance.force=Mathf.Min(__instance.force,5000f);}}
/// <summary>
/// Adds at most one borrowed set; the else-if chain gives Remote priority, then Drill, Target
/// Bounce, Thruster, Grow and Trickster, and skips a set whose component the gun already has.
/// Target Bounce raises reflects to at least 1 and Trickster to at least 2. The finalizer restores
/// the array and reflects even if the method throws, so the gun never keeps the additions.
/// </summary>
[HarmonyPatch(typeof(Gun),nameof(Gun.ApplyProjectileStats))]private static class AttachNativeDescriptors{private static void Prefix(Gun __instance,out (bool,ObjectsToSpawn[],int) __state){__state=default;if(!Combat.Active||!__instance.player)return;var combat=__instance.player.GetComponent<CombatState>();if(combat==null)return;var id=combat.WeaponHero;var current=__instance.objectsToSpawn??Array.Empty<ObjectsToSpawn>();ObjectsToSpawn[] added=null;if(UsesRemote(id,combat.TechnologyForm,combat.DarkVisualPhase)&&!current.Any(Contains<RemoteControl>))added=Find<RemoteControl>("Remote",ref remote,ref retryRemote);else if(UsesDrill(id,combat.TechnologyForm)&&!current.Any(Contains<RayHitDrill>))added=Find<RayHitDrill>("Drill Ammo",ref drill,ref retryDrill);else if(UsesTargetBounce(id)&&!current.Any(Contains<BounceEffectRetarget>))added=Find<BounceEffectRetarget>("Target Bounce",ref targetBounce,ref retryBounce);else if(UsesThruster(id)&&!current.Any(Contains<Thruster>))added=Find<Thruster>("Thruster",ref thruster,ref retryThruster);else if(id==Ability.Perturabo&&!current.Any(Contains<TrickShot>))added=Find<TrickShot>("Grow",ref grow,ref retryGrow);else if(id==Ability.Solitaire&&!current.Any(Contains<ReflectEvent>))added=Find<ReflectEvent>("Trickster",ref trickster,ref retryTrickster);if(added==null)return;__state=(true,__instance.objectsToSpawn,__instance.reflects);__instance.objectsToSpawn=current.Concat(added).ToArray();if(UsesTargetBounce(id))__instance.reflects=Mathf.Max(1,__instance.reflects);if(id==Ability.Solitaire)__instance.reflects=Mathf.Max(2,__instance.reflects);}private static void Finalizer(Gun __instance,(bool active,ObjectsToSpawn[] original,int reflects) __state){if(!__state.active)return;__instance.objectsToSpawn=__state.original;__instance.reflects=__state.reflects;}}
/// <summary>
/// Before steering starts, raises turning speed to at least 5.2, plus Magnus's development bonus
/// when Magnus is active, and clamps velocity magnitude to 26.
/// </summary>
[HarmonyPatch(typeof(RemoteControl),"Start")]private static class TuneNativeSteering{private static void Prefix(RemoteControl __instance){var round=__instance.GetComponentInParent<CharacterRound>();var move=__instance.GetComponentInParent<MoveTransform>();if(!round||!round.TunedRemote||!move)return;var owner=move.GetComponent<ProjectileHit>();var combat=owner&&owner.ownPlayer?owner.ownPlayer.GetComponent<CombatState>():null;float speed=5.2f+(combat&&combat.ActiveHero==Ability.Magnus?combat.DevelopmentBonus(Ability.Magnus):0f);__instance.rotateSpeed=Mathf.Max(__instance.rotateSpeed,speed);move.velocity=Vector3.ClampMagnitude(move.velocity,26f);}}
/// <summary>
/// Freezes steering while an ArcFieldRound on the projectile is held, or, on CharacterRound
/// projectiles, while a TechRound or DarkRound under the same root holds steering.
/// </summary>
[HarmonyPatch(typeof(RemoteControl),"Update")]private static class PauseDuringTemporalControl{private static bool Prefix(RemoteControl __instance){var projectile=__instance.GetComponentInParent<ProjectileHit>();if(!projectile)return true;var field=projectile.GetComponent<ArcFieldRound>();if(field&&field.IsHeld)return false;if(!projectile.GetComponent<CharacterRound>())return true;var tech=projectile.transform.root.GetComponentInChildren<TechRound>();var dark=projectile.transform.root.GetComponentInChildren<DarkRound>();return!(tech&&tech.HoldsSteering||dark&&dark.HoldsSteering);}}
}
}
