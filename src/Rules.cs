/*
 * Three separate helpers for hero attacks. SporeFlight moves a spore toward a victim each frame
 * and deals bonus damage on arrival. WingWake owns a particle system that emits paired wing
 * particles only when Emit is called. ZenProjectileIntegration binds two config switches and, in
 * offline play with them on, attaches a behaviour type from another plugin to a projectile.
 */
using System;using System.Collections;using System.Collections.Generic;using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using UnboundLib;
using UnboundLib.Networking;
using UnboundLib.GameModes;
using UnityEngine;
namespace CyroTix
{
public sealed class SporeFlight:MonoBehaviour{
private Player source,target;private bool authoritative;private int point;private Ability ability;private float expires;
internal void Initialize(Player attacker,Player victim,bool applyDamage,Ability sourceAbility){source=attacker;ability=sourceAbility;target=victim;authoritative=applyDamage;point=Plugin.Point;expires=Time.time+0.75f;}
/// <summary>
/// Movement is capped at 27 units per second, so the spore covers about 20 units in its 0.75
/// seconds, and a farther target is never reached. MoveTowards returns the goal exactly once the
/// gap fits in one step, and only then are 9 bonus damage dealt, and only by the side that owns the
/// attacker. A wall crossed during a step ends the flight with a pulse.
/// </summary>
private void Update(){if(!Combat.Active||point!=Plugin.Point||!Combat.Alive(source)||!Combat.Alive(target)||Time.time>=expires||source.GetComponent<CombatState>()?.Has(ability)!=true){Destroy(gameObject);return;}Vector2 current=transform.position,goal=target.transform.position;float speed=27f;Vector2 before=current,next=Vector2.MoveTowards(current,goal,speed*Time.deltaTime);var wall=Combat.FindWall(before,next);if(wall.collider){Visuals.Pulse(Ability.Swarm,wall.point,0.4f);Destroy(gameObject);return;}transform.position=next;if(next!=goal)return;if(authoritative&&Combat.Owns(source))Combat.Bonus(source,target,9f,ability);Destroy(gameObject);}
}
internal sealed class WingWake{
private readonly ParticleSystem trail;private readonly Ability identity;private readonly Color glow;private float next;private int pulse;
/// <summary>
/// Unlisted heroes get the fallback and a copy scaled by 0.42; the scaling also lowers alpha.
/// </summary>
internal static (Color bright,Color dark) Palette(Ability hero,Color fallback,int form)=>hero switch{
Ability.Sanguinius=>(new Color(.97f,.89f,.78f),new Color(.57f,.21f,.29f)),
Ability.Celestine=>(new Color(1,.8f,.4f),new Color(.61f,.57f,.77f)),
Ability.Corax=>(new Color(.51f,.69f,.9f),new Color(.15f,.13f,.29f)),
Ability.Dante=>(new Color(1,.65f,.27f),new Color(.55f,.32f,.12f)),
Ability.Astorath=>(new Color(.98f,.23f,.18f),new Color(.29f,.11f,.16f)),
Ability.ArgelTal=>(new Color(1,.47f,.22f),new Color(.34f,.12f,.32f)),
Ability.Baharroth=>(new Color(.6f,1,.91f),new Color(.16f,.45f,.73f)),
Ability.Belakor=>(new Color(.72f,.57f,.92f),new Color(.1f,.05f,.17f)),
Ability.DarkKing=>form==3?(new Color(.94f,.8f,.55f),new Color(.095f,.07f,.18f)):(new Color(.94f,.62f,.21f),new Color(.12f,.044f,.15f)),
_=>(fallback,fallback*0.42f)};
/// <summary>
/// The object starts inactive so the system is configured before it plays; emission is off, so
/// particles come only from Emit. The glow is taken with form 2, so it never uses DarkKing's form-3
/// pair.
/// </summary>
internal WingWake(Transform parent,Ability hero,Color fallback){identity=hero;glow=Palette(hero,fallback,2).bright;var g=new GameObject("Grimdark wing wake");g.SetActive(false);g.transform.SetParent(parent,false);trail=g.AddComponent<ParticleSystem>();var main=trail.main;main.simulationSpace=ParticleSystemSimulationSpace.World;main.maxParticles=24;main.loop=true;main.startSpeed=0;main.startLifetime=.5f;var emission=trail.emission;emission.enabled=false;var renderer=g.GetComponent<ParticleSystemRenderer>();renderer.sharedMaterial=HeroVisuals.Material;renderer.sortingOrder=13;if(hero==Ability.Baharroth||hero==Ability.Dante||hero==Ability.DarkKing){renderer.renderMode=ParticleSystemRenderMode.Stretch;renderer.lengthScale=1.65f;renderer.velocityScale=0.13f;}var fade=trail.colorOverLifetime;fade.color=new Gradient{colorKeys=new[]{new GradientColorKey(Color.white,0),new GradientColorKey(Color.white,1)},alphaKeys=new[]{new GradientAlphaKey(.9f,0),new GradientAlphaKey(.7f,.35f),new GradientAlphaKey(0,1)}};fade.enabled=true;g.SetActive(true);trail.Play();}
/// <summary>
/// Emits one particle per side at most every 0.092 seconds (0.15 for Celestine), and only when open
/// is at least 0.66 and opacity at least 0.28. Example: open 1 places the pair 1.82 units left and
/// right of anchor. In form 3, DarkKing emits white every third pulse.
/// </summary>
internal void Emit(Vector3 anchor,float open,float opacity,float pitch,int form){if(!trail||Time.time<next||open<.66f||opacity<.28f)return;pulse++;next=Time.time+(identity==Ability.Celestine?.15f:.092f);var blood=identity==Ability.DarkKing&&form==3&&pulse%3==0?Color.white:glow;float rise=identity==Ability.Corax?1.6f:identity==Ability.Astorath?-2.25f:identity==Ability.Celestine?.7f:-1.15f;if(identity==Ability.ArgelTal)rise=2.45f;for(int side=-1;side<=1;side+=2){float dance=Mathf.Sin(pulse*2.4f);trail.Emit(new ParticleSystem.EmitParams{position=anchor+new Vector3(side*(1.1f+.72f*open),pitch+.45f+.29f*dance),velocity=new Vector3(side*(identity==Ability.Baharroth?3.6f:1.05f),rise+pitch*-.9f),startColor=new Color(blood.r,blood.g,blood.b,opacity*.77f),startSize=identity==Ability.Corax?.32f:identity==Ability.Celestine?.11f:.17f,startLifetime=identity==Ability.Sanguinius?.66f:identity==Ability.Dante?.35f:.48f,rotation=pulse*34},1);}}
}
internal static class ZenProjectileIntegration{
internal const string PluginId="com.zen.rounds.zencards";private static ConfigEntry<bool> enabled,localMatches;
internal static void Bind(ConfigFile config){
enabled=config.Bind("ExperimentalSandbox","ZenProjectiles",false,"В локальной песочнице использовать Ferris Round для Магнуса, Boomerang Round для Люция и Corkscrew Round для Шута Смерти, Stalker Round для Кёрза и Yo-Yo Round для Фулгрима при наличии ZenCards 1.21.6.");localMatches=config.Bind("ExperimentalSandbox","ZenProjectilesLocalMatches",false,"Использовать те же механики ZenCards в обычных локальных матчах.");
}
internal static bool Attach(Ability id,MoveTransform movement){
// Rejects online play, modes other than Sandbox unless the local-match switch is on, a disabled
// feature, and heroes outside the five mapped below.
if(Plugin.Online||GameModeManager.CurrentHandler?.Name!="Sandbox"&&localMatches?.Value!=true||enabled?.Value!=true||id is not(Ability.Magnus or Ability.Lucius or Ability.DeathJester or Ability.Curze or Ability.Fulgrim))return false;
// The other plugin must be loaded at exactly version 1.21.6 and have a live instance.
if(!Chainloader.PluginInfos.TryGetValue(PluginId,out var info)||info.Metadata.Version!=new Version(1,21,6)||!info.Instance)return false;
var assembly=info.Instance.GetType().Assembly;
var className=id==Ability.Lucius?"ZenCards.Effects.BoomerangRound":id==Ability.Fulgrim?"ZenCards.Effects.YoYoRound":id==Ability.Curze?"ZenCards.Effects.StalkerRound":id==Ability.Magnus?"ZenCards.Effects.FerrisRound":"ZenCards.Effects.CorkscrewRound";
var type=assembly.GetType(className);if(type==null||!typeof(MonoBehaviour).IsAssignableFrom(type))return false;
// Returns true without adding when the type is already under the projectile, inactive children
// included, so repeated calls add one at most.
if(movement.GetComponentInChildren(type,true))return true;
var host=new GameObject("Grimdark · ZenCards projectile");host.transform.SetParent(movement.transform,false);host.AddComponent(type);return true;
}
}
}
