/*
 * Drives what a hero projectile does when it hits. Bind records the owning CombatState, the
 * ability, the ammo spec, the hybrid ability and the current Plugin.Point, and caches flags that
 * Impact reads later. Impact runs at most once per round: it calls the crusade hook, then either
 * one hero-specific handler that returns early, or the signature hooks followed by a switch on the
 * ammo's impact kind that launches fragments, adds bonus damage, places zones or chains lightning.
 * FixedUpdate compares the stored point with Plugin.Point and hands the round to
 * AllyBulletInterceptor.RemoveRound once the point has moved on or combat has stopped.
 */
using System.Linq;
using System.Collections.Generic;
using UnityEngine;

namespace CyroTix {
    public sealed class CharacterRound : MonoBehaviour {
        /// <summary>
        /// point holds the Plugin.Point value taken at Bind; a mismatch later marks the round as
        /// stale.
        /// </summary>
        private Ability id, hybrid; private AmmoSpec ammo; private CombatState source;
        /// <summary>
        /// used makes Impact run only once. airborne, explosive and rushing are captured at Bind,
        /// so later changes to the owner do not affect this round.
        /// </summary>
        private ProjectileHit hit; private int point; private bool used, airborne, explosive, rushing;
        internal bool WasReflectedByOpponent {get; set;} internal bool TunedRemote {get; private set;}
        internal bool NativeRicochet => VanillaProjectileCards.UsesTargetBounce(id);
        internal bool NativeThruster => VanillaProjectileCards.UsesThruster(id);
        internal void Bind(Ability ability, AmmoSpec spec, CombatState owner, Ability combination) {
            id=ability; hybrid=combination; ammo=spec; source=owner; hit=GetComponent<ProjectileHit>(); point=Plugin.Point;
            TunedRemote=VanillaProjectileCards.UsesRemote(id, owner.TechnologyForm, owner.DarkVisualPhase);
            // explosive needs Scrap ammo and the owning client, and because && short-circuits,
            // CountScrapShot is only called when both of those hold. The Scrap case reads this
            // flag to decide whether the round splashes.
            airborne=owner.Flying; explosive=spec.Impact==AmmoImpact.Scrap && Combat.Owns(owner.Player) && owner.CountScrapShot();
            rushing = owner.Active(out HeroRule rush) && rush.Power==Power.Rush;
        }
        private void FixedUpdate() { if(hit && source && Combat.Owns(source.Player) && (point!=Plugin.Point || !Combat.Active)) AllyBulletInterceptor.RemoveRound(hit); }
        internal void Impact(Vector2 where, Vector2 velocity, Player direct = null) {
            // Every guard must pass: a round whose owner is gone, not acting or no longer has the
            // ability, whose point is stale, or whose ProjectileHit now names another player does
            // nothing.
            if(used || !source || !source.Acting || !source.Has(id) || point!=Plugin.Point || !hit || hit.ownPlayer!=source.Player) return;
            // used is set before the ally check, so a direct hit on an ally spends the impact with
            // no effect.
            used=true; if(direct && !Combat.Enemy(source.Player,direct)) return;
            Player owner=source.Player; var targets=Combat.Nearby(owner,where,3.3f).Where(p=>p!=direct).ToArray();
            // bonus is 23% of hit damage, clamped to 5..12: damage 30 gives 6.9, damage 10 gives
            // 5, damage 60 gives 12.
            float bonus=Mathf.Clamp(hit.damage*.23f,5,12);
            // The crusade hook runs for every ability. The three early returns below skip the
            // signature hooks, the ammo switch and the Trazyn crystal.
            source.CrusadeImpact(id,direct,where,velocity);
            if(CombatState.WarHero(id)) {source.WarImpact(id,where,velocity,direct); return;}
            if(id==Ability.DarkKing) {source.DarkImpact(where,velocity,direct); return;}
            if(id==Ability.DarkAgeHumanity) {source.TechnologyImpact(where,velocity,direct); return;}
            source.SignatureRound(id,where,velocity,direct,hit.damage); source.DivineContact(id,direct,where); source.AscensionImpact(id,direct,where,velocity); source.PrimarchImpact(id,direct,where,velocity); HeroVisuals.Emit(id,where,where+Vector2.right*.85f,2,.23f);
            if(hybrid==Ability.Imotekh && direct) BattleSystems.Inflict(owner,direct,id,Affliction.Shock,1.25f);
            switch(ammo.Impact) {
                case AmmoImpact.Fates: Fragments(where,velocity,direct,bonus*.87f,id==Ability.Tzeentch); break;
                case AmmoImpact.Crown:
                    // Fragments need a moving round. A zero velocity normalizes to zero, so the
                    // dot test below then selects nobody.
                    if(velocity.sqrMagnitude>.01f) Fragments(where,velocity,direct,bonus*.52f,false);
                    Vector2 forward=velocity.normalized;
                    // Up to four splash targets ahead of the impact take 1.25× bonus, picked in
                    // Combat.Nearby order, not by distance.
                    foreach(var p in targets.Where(p=>Vector2.Dot(p.transform.position-(Vector3)where,forward)>0).Take(4)) Combat.Bonus(owner,p,bonus*1.25f,id,11);
                    break;
                case AmmoImpact.Wave: foreach(var p in targets.Take(3)) Combat.Bonus(owner,p,bonus*.84f,id,5); break;
                // Only Magnus adds homing fragments, and they are stronger with Ahriman as hybrid;
                // every Warp hit still splashes three targets.
                case AmmoImpact.Warp: if(id==Ability.Magnus) Fragments(where,velocity,direct,bonus*(hybrid==Ability.Ahriman?.8f:.56f),true); foreach(var p in targets.Take(3)) Combat.Bonus(owner,p,bonus,id,6); break;
                case AmmoImpact.Gauss: case AmmoImpact.Rail:
                    // Needs a direct hit and a moving round; the beam runs from the impact along
                    // the travel direction.
                    if(direct && velocity.sqrMagnitude>=.01f) { Vector2 axis=velocity.normalized;
                        // A candidate within 7 units must lie more than .15 ahead and less than
                        // .83 to the side. With axis (1,0), a player at delta (3,.5) passes and
                        // one at (3,1) fails. Nearest go first; Gauss takes one, Rail takes two.
                        foreach(var p in Combat.Nearby(owner,where,7).Where(p=>p!=direct).Select(p=>new {Player=p,Delta=(Vector2)p.transform.position-where}).Where(p=>Vector2.Dot(p.Delta,axis)>.15f && Mathf.Abs(Vector2.Dot(p.Delta,Vector2.Perpendicular(axis)))<.83f).OrderBy(p=>p.Delta.sqrMagnitude).Take(ammo.Impact==AmmoImpact.Gauss?1:2)) {
                        Combat.Bonus(owner,p.Player,bonus*1.3f,id,3); HeroVisuals.Emit(id,where,p.Player.transform.position,1,.16f); if(hybrid==Ability.Imotekh){BattleSystems.Inflict(owner,p.Player,id,Affliction.Shock,1.25f);Visuals.Lightning(id,where,p.Player.transform.position);}} }
                    break;
                case AmmoImpact.Plague:
                    // On a direct hit the zone sits at the impact; otherwise it is placed .35 back
                    // along the incoming direction. Nurgle uses fixed values, and other abilities
                    // switch on a Typhus hybrid.
                    if(id==Ability.Nurgle) { Vector2 plaguePoint=direct?where:where-velocity.normalized*.35f; source.PoisonZone(id,plaguePoint,22,4.25f,5); }
                    else source.PoisonZone(id,direct?where:where-velocity.normalized*.35f,hybrid==Ability.Typhus?12:9,hybrid==Ability.Typhus?3.2f:2.6f,hybrid==Ability.Typhus?3.6f:2.8f);
                    break;
                case AmmoImpact.Delight: if(hybrid==Ability.Fulgrim && direct) Combat.Bonus(owner,direct,bonus*.63f,id,4); break;
                case AmmoImpact.Shrieker: Fragments(where,velocity,direct,bonus*(hybrid==Ability.Solitaire?1.13f:.87f),false); break;
                case AmmoImpact.Cross: foreach(var p in targets.Take(2)) Combat.Bonus(owner,p,bonus*.75f,id); break;
                case AmmoImpact.Scrap:
                    // Only rounds flagged explosive at Bind splash.
                    if(explosive) foreach(var p in targets.Take(3)) Combat.Bonus(owner,p,bonus,id,13);
                    break;
                case AmmoImpact.Rupture:
                    foreach(var p in targets.Take(3)) Combat.Bonus(owner,p,bonus*.9f,id,11);
                    if(direct) Combat.Pull(owner,direct,owner.transform.position,-9); break;
                case AmmoImpact.Angel: if(airborne && direct) Combat.Bonus(owner,direct,bonus,id); break;
                case AmmoImpact.Acid: source.PoisonZone(id,direct?where:where-velocity.normalized*.35f,4,2.1f,1.6f); break;
                // Imotekh plants a node behind the impact and, on a miss, stops without chaining.
                // Other abilities chain even on a miss, starting from the impact point.
                case AmmoImpact.Chain: if(id==Ability.Imotekh){source.PlantNode(where-velocity.normalized*.42f);if(!direct)break;}
                    var struck=new HashSet<Player>(); if(direct)struck.Add(direct); var last=where;
                    // Up to two hops, each to the nearest player not yet struck within 3.7 of the
                    // previous link; the struck set keeps anyone from being hit twice. With bonus
                    // 10 the hops deal 10, then 5.8. The loop ends early when no one is in range.
                    for(int i=0;i<2;i++) { var next=Combat.Nearby(owner,last,3.7f).Where(p=>!struck.Contains(p)).OrderBy(p=>((Vector2)p.transform.position-last).sqrMagnitude).FirstOrDefault(); if(!next)break; struck.Add(next); Combat.Bonus(owner,next,bonus*(i==0?1:.58f),id); Visuals.Lightning(id,last,next.transform.position); last=next.transform.position; }
                    break;
                case AmmoImpact.Rune: if(direct) BattleSystems.Inflict(owner,direct,id,Affliction.Slow,1.3f); break;
                case AmmoImpact.Lunge: if(rushing && direct) source.FollowUp(id,direct,bonus*.42f,2); break;
                // Burn strength scales with SpecialPower: bonus 10 with power 1 gives 4.5.
                case AmmoImpact.Flame: if(direct) BattleSystems.Inflict(owner,direct,id,Affliction.Burn,1.05f,bonus*.45f*source.SpecialPower(id)); break;
                // Unlike the other splash cases, targets are sorted by distance, so the two
                // nearest are hit.
                case AmmoImpact.Crystal: foreach(var p in targets.OrderBy(p=>(p.transform.position-(Vector3)where).sqrMagnitude).Take(2)) { Combat.Bonus(owner,p,bonus,id); HeroVisuals.Emit(id,where,p.transform.position,1,.18f); } break;
            }
            // A Trazyn miss while moving leaves a stasis crystal .48 behind the impact, facing
            // back along the incoming path.
            if(id==Ability.Trazyn && !direct && velocity.sqrMagnitude>.01f) source.StasisCrystal(where-velocity.normalized*.48f,-velocity.normalized);
        }
        private void Fragments(Vector2 where, Vector2 velocity, Player direct, float damage, bool guide) {
            // Below a speed of .2 (squared .04) the owner's aim replaces the velocity, so the
            // spread still has a direction.
            if(velocity.sqrMagnitude<.04f) velocity=source.Aim;
            // Three fragments fan out at -34°, 0° and +34° around the velocity.
            for(int i=-1;i<=1;i++) HeroMissile.LaunchFragment(source.Player,id,where,Quaternion.Euler(0,0,i*34)*velocity,direct,damage,guide);
        }
    }
}
