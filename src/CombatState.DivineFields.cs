/*
 * Runs the divine ultimates and timed fields of a player's combat state. DivineUltimate spends a
 * full divCharge once per god until ResetAge clears spentGod, while TickAge and ChargeAge refill
 * it. Casts open the instance's single field through Field, which records it in the static
 * arcFields collection. TickAge pulses that field every 0.64 s and closes it on expiry, while
 * AffectRound, ArrestsProjectile and ConfirmFieldCapture read arcFields to bend, slow, stop or
 * capture enemy shots. SyncAgeField, SyncAgeCenter and ConfirmFieldCapture carry fields and
 * captures between clients, and the static summon helpers read cooldowns bound by
 * BindMusterSettings, falling back to defaults when unbound.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using UnboundLib;
using UnboundLib.GameModes;
using UnboundLib.Networking;
using UnityEngine;

namespace CyroTix
{
    public sealed partial class CombatState : MonoBehaviour
    {
        /// <summary>
        /// Returns false only when the selected ability is not a god or has no ultimate name. When
        /// the ultimate is merely unavailable (ultimates disabled, charge not full, already spent),
        /// it returns true without doing anything.
        /// </summary>
        private bool DivineUltimate()
        {
            Ability id = Selected;
            if (!DivineDraft.IsGod(id) || DivineUltimateName(id).Length == 0) return false;
            // The 0.999 threshold lets a charge that lands a hair under 1 after many float
            // additions still count as full.
            if (!DivineDraft.Ultimates || divCharge < 0.999f || spentGod[(int)id]) return true;
            // Charge and the spent flag are set before any branch runs, so each god's ultimate
            // fires at most once until ResetAge clears spentGod.
            divCharge = 0f; spentGod[(int)id] = true;
            Vector2 here = transform.position;
            if (id == Ability.Imperator)
            {
                // divCharge is put back to 1 after being spent. It cannot be used again because
                // spentGod is already set.
                divCharge = 1f; Move(ForwardPoint(here, Vector2.up, 2.2f));
                // While imperialChannelUntil is positive, TickAge calls TickImperialChannel
                // instead of charging, and ChargeAge ignores damage.
                imperialChannelUntil = Now + 2.6f; imperialPulse = Now;
                HeroVisuals.Attach(id, Player, 2, 2.6f); TickImperialChannel();
            }
            else if (id == Ability.Khorne)
            {
                // The ritual mode starts only when no other mode is active, so a running mode is
                // not overwritten. The five scheduled strikes go ahead either way.
                if (HeroRules.TryGet(id, out HeroRule ritual) && !Active(out HeroRule _)) Mode(id, ritual, 0.16f, 0, 1f, 1.3f);
                // Strikes are 0.24 s apart, and the value passed after Aim grows 0.85 per strike:
                // 4.5, 5.35, 6.2, 7.05, 7.9.
                for (int i=0;i<5;i++) Schedule(id, i * 0.24f, here, Aim, 4.5f+i*0.85f, 39f, false);
            }
            else if (id == Ability.Nurgle)
            {
                EmpowerSporeFields();
                // Three poison zones fan out at -38, 0 and +38 degrees around Aim, at ForwardPoint
                // offsets 4, 6 and 8, starting 0, 0.16 and 0.32 s later.
                for (int i=0;i<3;i++) PoisonZone(id, ForwardPoint(here, (Vector2)(Quaternion.Euler(0f,0f,(i-1)*38f)*Aim), 4+i*2), 44f, 8.5f, 8f, i*0.16f);
                Heal(Max*0.30f);
            }
            else if (id == Ability.Tzeentch)
            {
                // Tzeentch gravity fields do not drift in TickAge, so the strikes at 0.92, 1.84
                // and 2.76 s all start from this fixed center while the 4.3 s field is up.
                Vector2 center = ForwardPoint(here, Aim, 4f); Field(id, Power.GodGravity, center, 4.3f, 8.5f, 48f);
                for (int i=1;i<=3;i++) Schedule(id, i*0.92f, center, Aim, 7f, 34f, false);
            }
            else if (id == Ability.Slaanesh)
                for (int i=0;i<5;i++) Schedule(id, i*0.18f, here, (Vector2)(Quaternion.Euler(0f,0f,(i-2)*11f)*Aim), 16f, 32f, true);
            else if (id == Ability.VoidDragon) { Field(id, Power.GodGravity, AimPoint(here,12f), 5.2f, 9.7f, 48f); Beam(id, here, Aim, 18f, 1.3f, 36f, 10f); }
            else if (id == Ability.Nightbringer) { if (Beam(id, here, Aim, 19f, 2.45f, 48f, 12f) > 0) Heal(Max*0.35f); Schedule(id,0.56f,here,Aim,19f,42f,true); }
            else if (id == Ability.Deceiver)
            {
                // Aim is copied before the blink so both scheduled strikes keep the pre-blink
                // direction, even if moving changes Aim.
                Vector2 facing = Aim;
                bool blinked = BlinkToCursor(id, 23f, out Vector2 destination);
                Schedule(id,0.40f,here,facing,5.75f,48f,false); HeroVisuals.Emit(id,here,here+Vector2.right*5.75f,31,.5f);
                // The second strike from the landing point exists only if the blink actually moved
                // the player.
                if (blinked)
                {
                    HeroVisuals.Emit(id,here,destination,33,.52f); Schedule(id,0.75f,destination,facing,6.5f,48f,false);
                }
                int cone = 0;
                // Up to three live summons each strike from their own position at 0.86, 1.08 and
                // 1.30 s and are then expired. The actor && actor.Live filter skips destroyed
                // Unity objects.
                foreach (EternalActor actor in summons.Where(actor=>actor&&actor.Live).Take(3))
                {
                    // The position is read before Expire, so the strike still starts where the
                    // summon stood.
                    Vector2 post = actor.Position; float delay = .86f+cone++*.22f;
                    HeroVisuals.Emit(id,post,post+Vector2.right*4f,31,delay); Schedule(id,delay,post,Aim,4f,30f,false);
                    actor.Expire();
                }
            }
            else if (id == Ability.Khaine) { Field(id, Power.GodFlame, AimPoint(here,12f), 4.3f, 6.5f, 28f); Beam(id, here, Aim, 13f, 2f, 44f, 12f); }
            else if (id == Ability.Ynnead) { for(int i=-1;i<=1;i++) Schedule(id, .28f*(i+1), here, (Vector2)(Quaternion.Euler(0,0,i*15)*Aim), 17, 44, true); Heal(Max*.24f); }
            else if (id == Ability.HorusAscended) HorusUltimate(here);
            // Every god that passes the checks gets this effect, so a god matching none of the
            // branches still spends its charge and gets only this.
            HeroVisuals.Emit(id, here, here+Vector2.right*6, 2, .85f);
            return true;
        }

        /// <summary>
        /// Per-frame upkeep for regeneration, passive charge, and the active field's pulses and
        /// expiry.
        /// </summary>
        private void TickAge()
        {
            // The timer resets whenever the hero is missing or health is full, so time spent at
            // full health is never banked.
            if (Has(Ability.Nurgle) && Player.data.health < Max)
            {
                nurgleRegenElapsed += Time.deltaTime;
                // Healing is paid in batches at 4% of Max per elapsed second. For example, Max 100
                // with 0.26 s elapsed heals 1.04.
                if (nurgleRegenElapsed >= 0.25f) { Heal(Max * 0.04f * nurgleRegenElapsed); nurgleRegenElapsed = 0f; }
            }
            else nurgleRegenElapsed = 0f;
            // An active channel replaces passive charging for that frame.
            Ability active = Selected; if (imperialChannelUntil > 0f) TickImperialChannel();
            else if (DivineDraft.IsDivine(active) && !spentGod[(int)active])
            {
                // The first frame a divine ability is selected in a point lifts charge to at least
                // 0.8. After that it fills 1/12 per second, scaled by ResourceGain and
                // ResourceTempo; with both at 1, the remaining 0.2 takes 2.4 s.
                if (!godOpened[(int)active]) { godOpened[(int)active]=true; divCharge=Mathf.Max(divCharge,.80f); }
                divCharge = Mathf.Clamp01(divCharge + (Time.deltaTime / 12f) * PowerProfiles.ResourceGain * ResourceTempo(active));
            }
            // Ability.Count marks that no field is active. Expiry, RepeatAge and ResetAge all set
            // it.
            if (fieldId == Ability.Count) return;
            // The field expires on time or when its owner loses the ability. A Dorn field that
            // captured shots fires a beam dealing 4 damage per capture, and gravity or rune fields
            // end in a burst. Both effects need the ability still held.
            if (Time.time >= fieldUntil || !Has(fieldId))
            { if (fieldId==Ability.Dorn && Has(fieldId) && captures>0) Beam(fieldId,fieldCenter,Aim,9,.8f,captures*4,9);
              // Removing this instance from arcFields stops AffectRound and ArrestsProjectile from
              // considering it.
              if (Has(fieldId) && (fieldPower==Power.GodGravity || fieldPower==Power.GodRune)) Burst(fieldId, fieldCenter, fieldRadius, fieldAmount, 12, false); fieldId = Ability.Count; arcFields.Remove(this); return; }
            if (Time.time < pulseAt) return;
            // The first pulse comes 0.34 s after Field (pulseAt set there), then every 0.64 s.
            pulseAt = Time.time + 0.64f;
            // Aura, prison, time, orbit and most purge fields move to the owner's position on each
            // pulse only. Dorn purge, all Malcador and HorusAscended fields, and the
            // DarkAgeHumanity purge in TechnologyForm 3 stay where they were placed.
            if ((fieldPower==Power.GodAura || fieldPower==Power.GodPrison || fieldPower==Power.GodTime || fieldPower==Power.GodOrbit ||
                (fieldPower==Power.GodPurge && fieldId!=Ability.Dorn)) && fieldId!=Ability.Malcador && fieldId!=Ability.HorusAscended &&
                !(fieldId==Ability.DarkAgeHumanity && fieldPower==Power.GodPurge && TechnologyForm==3)) fieldCenter = transform.position;
              // Aura heals 3% of Max per pulse, about 4.7% per second.
              if (fieldPower == Power.GodAura) { Heal(Max*0.03f); return; }
            // Rune fields act only through their expiry burst. Time, prison and purge fields act
            // on shots in AffectRound.
            if (fieldPower == Power.GodRune || fieldPower==Power.GodTime || fieldPower==Power.GodPrison || fieldPower==Power.GodPurge) return;
            if (fieldPower == Power.GodGravity)
            {
                // Other gravity fields creep 0.9 units per pulse toward AimPoint at 16.
                if (fieldId != Ability.Tzeentch && fieldId != Ability.Eldrad)
                    fieldCenter = Vector2.MoveTowards(fieldCenter, AimPoint(transform.position,16f), .9f);
                // Broadcasting the drifted center keeps remote copies aligned. SyncAgeCenter
                // applies it only if the receiver's fieldId matches.
                if (Plugin.Online) NetworkingManager.RPC_Others(typeof(CombatState),nameof(SyncAgeCenter),Plugin.Point,Player.data.view.ViewID,(int)fieldId,fieldCenter);
                // At most five foes are pulled. Eldrad passes -8, reversing the pull's sign, and
                // Magnus fields also apply Warp.
                foreach (Player foe in Combat.Nearby(Player, fieldCenter, fieldRadius).Take(5))
                { Combat.Pull(Player, foe, fieldCenter, fieldId == Ability.Eldrad ? -8f : 8f); if (fieldId==Ability.Magnus) BattleSystems.Inflict(Player,foe,fieldId,Affliction.Warp,1f,0); }
                if (fieldId != Ability.Eldrad) HeroVisuals.Emit(fieldId, fieldCenter, fieldCenter + Vector2.right * fieldRadius, 31, 0.45f);
            }
            else { Burst(fieldId, fieldCenter, fieldRadius, fieldAmount, 5f, true); if (fieldId==Ability.Khaine && fieldPower==Power.GodFlame) foreach (Player nearby in Combat.Nearby(Player,fieldCenter,fieldRadius).Take(8)) BattleSystems.Inflict(Player,nearby,fieldId,Affliction.Burn,1.65f,8); }
        }

        /// <summary>
        /// Dealing damage adds charge at most once per 0.4 s per ability. The gain is 0.0015 per
        /// damage point, clamped to 0.025–0.12 and scaled by ResourceGain. For example, 40 damage
        /// gives 0.06, 10 gives the 0.025 floor, and 200 caps at 0.12.
        /// </summary>
        internal void ChargeAge(float damage)
        {
            Ability active = Selected; if (damage <= 0 || !Acting || !DivineDraft.IsDivine(active) || Now < godRechargeAt[(int)active] || imperialChannelUntil>0 || spentGod[(int)active]) return;
            godRechargeAt[(int)active]=Now+.4f; divCharge=Mathf.Clamp01(divCharge+Mathf.Clamp(damage*.0015f,.025f,.12f)*PowerProfiles.ResourceGain);
        }

        /// <summary>
        /// Starts this instance's only field, replacing any previous one and zeroing captures and
        /// nextDiv. Calls from SyncAgeField pass broadcast false, so the copy neither re-sends the
        /// RPC nor emits its own visual.
        /// </summary>
        private void Field(Ability id, Power power, Vector2 at, float duration, float radius, float damage = 0f, bool broadcast = true)
        {
            fieldId=id; fieldPower=power; fieldCenter=at; fieldUntil=Now+duration; fieldRadius=radius; fieldAmount=damage; pulseAt=Now+.34f; nextDiv=0; captures=0; arcFields.Add(this);
            if(!broadcast) return;
            // Color precedence: absolute non-gravity fields first, then Eldrad, Dorn or Malcador,
            // Khaine, other gravity fields, else 2. The visual lasts at most 6 s.
            int color = DivineDraft.IsAbsolute(id) && power!=Power.GodGravity ? 44 : id==Ability.Eldrad ? 27 : id==Ability.Dorn || id==Ability.Malcador ? 28 : id==Ability.Khaine ? 34 : power==Power.GodGravity ? 31 : 2;
            HeroVisuals.Emit(id, at, at + Vector2.right * radius, color, Mathf.Min(duration,6));
            if(Plugin.Online) NetworkingManager.RPC_Others(typeof(CombatState),nameof(SyncAgeField),Plugin.Point,Player.data.view.ViewID,(int)id,(int)power,at,duration,radius,damage);
        }
        /// <summary>
        /// Applies another client's field after bounds checks (duration up to 11, radius up to 14,
        /// damage 0–48, and a power the ability supports). Fields from locally owned or dead
        /// players, or for abilities the receiver's copy lacks, are dropped.
        /// </summary>
        [UnboundRPC]
        private static void SyncAgeField(int point,int view,int id,int action,Vector2 at,float duration,float radius,float damage)
        {
            if(point != Plugin.Point || !Combat.Active || duration <= 0 || duration > 11 || radius <= 0 || radius > 14 || damage < 0 || damage > 48 ||
               !SupportsAgeField((Ability)id,(Power)action) || action < (int)Power.GodRune || action > (int)Power.GodFlight) return;
            Player source = Combat.Find(view); if(!Combat.Alive(source) || Combat.Owns(source)) return;
            CombatState state = Combat.Attach(source); if(!state.Has((Ability)id)) return;
            // A state left from a different point is reset first, so stale field or capture data
            // is not carried into this one.
            if(state.point != point) state.ResetState(true,false);
            state.Field((Ability)id,(Power)action,at,duration,radius,damage,false);
        }
        /// <summary>
        /// Relies on the Power enum order: gods accept any power from GodRune through GodFlight,
        /// while the listed heroes accept only their own field types.
        /// </summary>
        internal static bool SupportsAgeField(Ability id,Power power)
        {
            if(DivineDraft.IsGod(id)) return power >= Power.GodRune && power <= Power.GodFlight;
            switch(id)
            {
                case Ability.Magnus: return power == Power.GodGravity || power == Power.GodPrison;
                case Ability.Cawl: case Ability.Eldrad: case Ability.Belakor: return power == Power.GodGravity;
                case Ability.Dorn: case Ability.Draigo: return power == Power.GodPurge;
                case Ability.Malcador: case Ability.Karamazov: return power == Power.GodPrison;
                default: return false;
            }
        }
        /// <summary>
        /// Uses GetComponent rather than Attach, so no state is created. A center that arrives
        /// after the field expired or was replaced is ignored because fieldId no longer matches.
        /// </summary>
        [UnboundRPC] private static void SyncAgeCenter(int point,int view,int id,Vector2 center)
        {
            if(point != Plugin.Point || !Combat.Active) return;
            Player p=Combat.Find(view); if(!p || Combat.Owns(p)) return;
            CombatState s=p.GetComponent<CombatState>(); if(s is object && (int)s.fieldId==id) s.fieldCenter=center;
        }

        /// <summary>
        /// A shot is stopped only by an enemy time field of radius at least 8 whose owner is
        /// DarkKing in DarkVisualPhase 3 or DarkAgeHumanity in TechnologyForm 3. The position must
        /// be inside the radius with no wall between it and the center.
        /// </summary>
        internal static bool ArrestsProjectile(Player shooter, Vector2 position)
        {
            foreach(CombatState s in arcFields)
            {
                if(!s || !Combat.Alive(s.Player) || s.fieldUntil <= Time.time || s.fieldPower != Power.GodTime || s.fieldRadius < 8f || !Combat.Enemy(shooter,s.Player)) continue;
                bool arcanists = s.fieldId == Ability.DarkKing && s.DarkVisualPhase == 3, technology = s.fieldId == Ability.DarkAgeHumanity && s.TechnologyForm == 3;
                // && binds tighter than ||, so this skips when neither form applies, when the
                // position is outside the radius, or when a wall blocks it. Squared distances
                // avoid a square root.
                if(!arcanists && !technology || (s.fieldCenter - position).sqrMagnitude > s.fieldRadius*s.fieldRadius ||
                   Combat.FindWall(s.fieldCenter,position).collider) continue;
                return true;
            }
            return false;
        }
        /// <summary>
        /// Only the client that owns the shooter acts, so each round is judged once. Gravity and
        /// time fields change velocity and return false. Other field types capture the round and
        /// return true.
        /// </summary>
        internal static bool AffectRound(Player shooter, Vector2 where, MoveTransform round)
        {
            if(arcFields.Count == 0 || !Combat.Owns(shooter)) return false;
            foreach(CombatState s in arcFields)
            {
                if(!s || !Combat.Alive(s.Player) || s.fieldUntil <= Time.time || !Combat.Enemy(shooter,s.Player) || !s.Has(s.fieldId)) continue;
                Power power = s.fieldPower;
                if(power != Power.GodAura && power != Power.GodGravity && power != Power.GodPrison && power != Power.GodTime && power != Power.GodPurge) continue;
                // Gravity fields and the listed heroes use the stored center. The rest use the
                // owner's live position, because TickAge updates the center only on pulses.
                Vector2 origin = power == Power.GodGravity || s.fieldId == Ability.Dorn || s.fieldId == Ability.Malcador ||
                                 s.fieldId == Ability.HorusAscended || s.fieldId == Ability.DarkAgeHumanity
                    ? s.fieldCenter : (Vector2)s.Player.transform.position;
                // Wall-blocked or out-of-range fields are skipped.
                Vector2 toField = origin - where; if(toField.sqrMagnitude > s.fieldRadius*s.fieldRadius || Combat.FindWall(origin,where).collider) continue;
                if(power == Power.GodGravity || power == Power.GodTime)
                {
                    if(power == Power.GodGravity)
                    {
                        float acceleration = s.fieldId == Ability.Eldrad ? -39f : 27f;
                        // Gravity adds 27 per second toward the origin (Eldrad -39, pushing away),
                        // capped at speed 65. At Unity's default fixedDeltaTime of 0.02, that is
                        // 0.54 per call.
                        round.velocity = Vector2.ClampMagnitude((Vector2)round.velocity + toField.normalized * Time.fixedDeltaTime * acceleration, 65f);
                    }
                    else if(round.velocity.sqrMagnitude > 25f) round.velocity *= .86f;
                    // Returning here means later overlapping fields in arcFields are not applied
                    // in this call.
                    return false;
                }
                // Captures are rate-limited to one per 0.16 s and capped by CaptureLimit.
                if(Time.time < s.nextDiv || s.captures >= s.CaptureLimit()) continue;
                s.nextDiv = Time.time + .16f; s.captures++;
                // For a remote field owner, the owner's client is asked to repeat the checks and
                // count the capture itself. The local counter is still incremented so this client
                // respects the same limits.
                if(Plugin.Online && !Combat.Owns(s.Player) && UsesCaptureConfirmation(s.fieldId))
                    NetworkingManager.RPC_Others(typeof(CombatState),nameof(ConfirmFieldCapture),Plugin.Point,shooter.data.view.ViewID,
                                                 s.Player.data.view.ViewID,(int)s.fieldId,where);
                // Development effects run only on the field owner's client.
                if(Combat.Owns(s.Player)) s.DevelopmentCapture(where);
                HeroVisuals.Emit(s.fieldId,where,where+Vector2.right*.35f,2,.20f); return true;
            }
            return false;
        }
        private static bool UsesCaptureConfirmation(Ability id) => id == Ability.Dorn || id == Ability.Malcador || id == Ability.DarkAgeHumanity || id == Ability.Draigo || id == Ability.HorusAscended;

        /// <summary>
        /// The base is 10, plus 2 for Imperator or Malcador with the Council bond, plus the
        /// truncated DevelopmentBonus for Dorn or Malcador. For example, Malcador with the bond and
        /// a bonus of 3.7 allows 15.
        /// </summary>
        private int CaptureLimit()
        {
            int protectorate = (fieldId == Ability.Imperator || fieldId == Ability.Malcador) && HasCrusadeBond(CrusadeBond.Council) ? 2 : 0;
            int development = fieldId == Ability.Dorn || fieldId == Ability.Malcador ? (int)DevelopmentBonus(fieldId) : 0;
            return 10 + protectorate + development;
        }

        /// <summary>
        /// Callers increment captures first, so captures == 1 means the first capture since Field
        /// reset it, and Draigo's ward triggers once per field.
        /// </summary>
        private void DevelopmentCapture(Vector2 position)
        {
            RecordDevelopment(fieldId, DevelopmentTrigger.Intercept);
            if (fieldId == Ability.Draigo && captures == 1 && Developed(fieldId))
                CrusadeWard(DevelopmentBonus(fieldId), 2f, fieldId, null);
            if (fieldId==Ability.DarkAgeHumanity) TechnologyCapture(position);
        }

        /// <summary>
        /// Every other client receives this, but only the defender's owner passes Combat.Owns. It
        /// re-runs the shooter's checks against its own state, allowing 0.5 extra squared distance.
        /// For radius 8 the limit becomes 64.5, about 8.03.
        /// </summary>
        [UnboundRPC] private static void ConfirmFieldCapture(int round,int shooterView,int defenderView,int ability,Vector2 position)
        {
            if (round != Plugin.Point || !Combat.Active || !UsesCaptureConfirmation((Ability)ability)) return;
            Player source = Combat.Find(shooterView), defender = Combat.Find(defenderView);
            if (!Combat.Enemy(source,defender) || !Combat.Owns(defender) || defender.GetComponent<CombatState>() is not CombatState state ||
                (int)state.fieldId != ability || state.fieldUntil <= Time.time || state.captures >= state.CaptureLimit() || Time.time < state.nextDiv ||
                (state.fieldCenter - position).sqrMagnitude > state.fieldRadius*state.fieldRadius + .5f ||
                Combat.FindWall(state.fieldCenter,position).collider) return;
            state.captures++; state.nextDiv = Time.time + .16f;
            state.DevelopmentCapture(position);
        }

        /// <summary>
        /// Dispatches a normal cast by rule.Power and returns false for powers it does not handle.
        /// </summary>
        private bool CastAge(Ability id, HeroRule rule, Vector2 here, Vector2 aim, Vector2 ahead)
        {
            switch (rule.Power)
            {
                case Power.GodAura: Mode(id,rule,.19f,0,1,1); Field(id,rule.Power,here,rule.Duration,rule.Range,rule.Damage); return true;
                case Power.GodDance: case Power.GodBlink: Mode(id,rule,0,id==Ability.Slaanesh?5:3,DivineDraft.IsGod(id)?1.18f:1.08f,id==Ability.Khorne?1.23f:1f); return true;
                case Power.GodGarden:
                    // Three poison zones at -32, 0 and +32 degrees, at offsets 2, 3.5 and 5, all
                    // with no delay.
                    for(int i=0;i<3;i++) { Vector2 d=Quaternion.Euler(0,0,(i-1)*32)*aim; PoisonZone(id,ForwardPoint(here,d,2+i*1.5f),rule.Damage,rule.Range,rule.Duration,0f); } return true;
                case Power.GodGravity: case Power.GodRune: Field(id,rule.Power,ahead,rule.Duration,rule.Range,rule.Damage); return true;
                case Power.GodReap:
                    // Three strikes 0.26 s apart, fanned at -10, 0 and +10 degrees.
                    for(int i=0;i<3;i++) Schedule(id,i*.26f,here,Quaternion.Euler(0,0,(i-1)*10)*aim,rule.Range,rule.Damage,true); return true;
                case Power.GodFlame:
                    Mode(id,rule,.16f,0,1,1.14f); for(int i=0;i<4;i++) Schedule(id,i*.38f,here,aim,rule.Range,rule.Damage,true); return true;
                case Power.GodGhost: Burst(id,here,rule.Range,rule.Damage,8,false); return true;
                case Power.GodBerserk: Mode(id,rule,.12f,0,1,1.2f); Burst(id,here,rule.Range,rule.Damage,12,false); return true;
                case Power.GodPrison: case Power.GodTime: Mode(id,rule,0,0,1,1); Field(id,rule.Power,here,rule.Duration,rule.Range,rule.Damage); return true;
                case Power.GodOrbit: Field(id,rule.Power,here,rule.Duration,rule.Range,rule.Damage); return true;
                // The purge beam fires once, then the field stays around the caster.
                case Power.GodPurge: Beam(id,here,aim,rule.Range,1.75f,rule.Damage,10); Field(id,rule.Power,here,rule.Duration,rule.Range,rule.Damage); return true;
                case Power.GodFlight: Mode(id,rule,0,0,1,1); return true;
            }
            return false;
        }

        /// <summary>
        /// Repeat action for the active rule. Prison fields discharge and end, blink and dance
        /// spend charges on successful moves, and other powers return false.
        /// </summary>
        private bool RepeatAge(HeroRule rule)
        {
            if(rule.Power == Power.GodPrison)
            {
                Vector2 source = active == Ability.Malcador ? fieldCenter : transform.position;
                // Beam damage is rule.Damage plus 2.15 per capture, capped at 46. For example, 30
                // damage with 5 captures gives 40.75. Malcador fires from the field center,
                // everyone else from their own position.
                Beam(active,source,Aim,12f,1.35f,Mathf.Min(46f,rule.Damage+captures*2.15f),13f);
                fieldId = Ability.Count; arcFields.Remove(this); EndMode(false); return true;
            }
            if(rule.Power != Power.GodBlink && rule.Power != Power.GodDance) return false;
            Vector2 here = transform.position, destination;
            // With no charges left it still returns true, so the action is consumed without
            // effect.
            if(charges <= 0) return true;
            destination = ForwardPoint(here,Aim,rule.Range);
            // Blink may reach the cursor up to Range + 8 away and overwrites destination. Dance
            // moves to the fixed forward point.
            bool moved = rule.Power == Power.GodBlink ? BlinkToCursor(active,rule.Range+8,out destination) : Move(destination);
            // A failed move costs no charge.
            if(!moved) return true;
            charges--;
            if(rule.Power == Power.GodDance)
            {
                // The dance beam's length equals the distance just travelled, so it hits what was
                // passed through.
                int hits=Beam(active,here,Aim,Vector2.Distance(here,destination),1.23f,rule.Damage,10);
                if(active==Ability.Nassir && hits>0) Heal(Max*0.055f);
            }
            else HeroVisuals.Emit(active,here,here+Vector2.right,2,.68f);
            // The mode ends as soon as the last charge is used.
            HeroVisuals.Emit(active,here,destination,1,.34f); if(charges==0) EndMode(false); return true;
        }

        /// <summary>
        /// End-of-mode effects: aura ends in a fixed 5.7-radius, 33-damage burst, and time ends in
        /// a beam at rule.Damage.
        /// </summary>
        private void AgeFinished(Ability id, HeroRule rule)
        {
            if (rule.Power == Power.GodAura)
                Burst(id, transform.position, 5.7f, 33f, 13f, false);
            if (rule.Power == Power.GodTime)
                Beam(id, transform.position, Aim, 11f, 1.17f, rule.Damage, 13);
        }

        /// <summary>
        /// Ynnead's save triggers once per point, only for a lethal enemy hit whose magnitude is at
        /// least the current health.
        /// </summary>
        private Vector2 AgeIncoming(Vector2 damage, Player foe, bool lethal)
        {
            if (!lethal || ghostSaved || !Acting || !Has(Ability.Ynnead) || !Combat.Enemy(Player,foe) || damage.magnitude < Player.data.health) return damage;
            // revivedThisPoint is set alongside ghostSaved. The floor is 26% of Max.
            ghostSaved=true; revivedThisPoint=true; float floor=Max*.26f;
            if (Player.data.health < floor) Player.data.health=floor;
            // Any running mode is ended before the Ynnead mode starts, so the two never overlap.
            if (Active(out HeroRule active)) EndMode(false);
            if (HeroRules.TryGet(Ability.Ynnead, out HeroRule rule)) Mode(Ability.Ynnead, rule, 0, 0, 1.34f, 1);
            Burst(Ability.Ynnead, transform.position, 4.1f, 24f, 8f, false);
            // Returns the damage rescaled to leave health exactly at the floor. With Max 100 and
            // health 50, the hit becomes 24. With health 15, health is raised to 26 and the hit
            // becomes 0.
            return damage.normalized * Mathf.Max(0f, Player.data.health - floor);
        }

        private void AgeShot(HeroRule rule)
        {
            // Flight shots fire only while Flying, at most once per 0.8 s.
            if (rule.Power != Power.GodFlight || !Flying || Now < repeatShotAt) return;
            repeatShotAt = Now + .8f;
            if (active == Ability.Baharroth)
            {
                // Baharroth strikes straight down toward a point 6 below, then bursts there.
                Vector2 ground = ForwardPoint(transform.position, Vector2.down, 6f);
                Beam(active,transform.position,Vector2.down,Vector2.Distance(transform.position,ground),1.1f,rule.Damage,6);
                Burst(active,ground,2f,8,3,false);
            }
            else Beam(active,transform.position,Aim,5f,1.2f,rule.Damage,7);
        }

        /// <summary>
        /// Always clears the field and timed effects. When pointStart is true, it also clears
        /// per-point god state, so openings, charge timers, spent ultimates and the Ynnead save
        /// become available again.
        /// </summary>
        private void ResetAge(bool pointStart)
        {
            arcFields.Remove(this); fieldId=Ability.Count; fieldUntil=0;
            nurgleRegenElapsed=nextSporeHeal=mortarionBreathUntil=mortarionBreathNext=0f;
            imperialChannelUntil=imperialSlashUntil=0f; imperialWard=false;
            if(pointStart)
            {
                Array.Clear(godOpened,0,godOpened.Length); Array.Clear(godCharge,0,godCharge.Length); Array.Clear(godRechargeAt,0,godRechargeAt.Length);
                Array.Clear(divinePassiveReady,0,divinePassiveReady.Length); ghostSaved=false;
                Array.Clear(spentGod,0,spentGod.Length);
            }
        }

        internal static bool CanSummon(Ability id)
        => id == Ability.Yarrick || id == Ability.Swarmlord || id == Ability.Trazyn || id == Ability.Shadowsun || id == Ability.Cawl;

        /// <summary>
        /// Localized summon names; abilities that cannot summon get an empty string.
        /// </summary>
        internal static string AllyAbilityName(Ability id)
        {
            switch(id)
            {
                case Ability.Yarrick: return Localization.Text("Защитники Империума", "Defenders of the Imperium");
                case Ability.Swarmlord: return Localization.Text("Воля Разума Улья", "Will of the Hive Mind");
                case Ability.Trazyn: return Localization.Text("Галерея Солемнаса", "Solemnace Gallery");
                case Ability.Shadowsun: return Localization.Text("Эскадрилья дронов", "Drone Squadron");
                case Ability.Cawl: return Localization.Text("Робот «Кастелан»", "Kastelan Robot");
                default: return "";
            }
        }

        /// <summary>
        /// One-time migration: while the Muster610 flag is false, any cooldown still equal to its
        /// old610 value, indexed in Summoners order, is moved to the current default, leaving
        /// user-edited values alone. Setting the flag prevents a repeat. Accepted values are 30–600
        /// s.
        /// </summary>
        internal static void BindMusterSettings(BepInEx.Configuration.ConfigFile config)
        {
            var migration=config.Bind("Migration","Muster610",false,"Миграция базовых интервалов призыва 6.1.0.");
            int[] old610 = { 150, 150, 150, 180, 210 };
            for (int i=0;i<Summoners.Length;i++)
            {
                musterSettings[i]=config.Bind("CompanionCooldowns",Summoners[i].ToString(),DefaultMusterSeconds[i],
                    new BepInEx.Configuration.ConfigDescription("Перезарядка призыва в секундах для локальных матчей.",new BepInEx.Configuration.AcceptableValueRange<int>(30,600)));
                if(!migration.Value && musterSettings[i].Value==old610[i]) musterSettings[i].Value=DefaultMusterSeconds[i];
            }
            migration.Value=true;
        }
        /// <summary>
        /// Returns 0 for non-summoners. Online matches ignore local config and use
        /// DefaultMusterSeconds, while local matches use the bound value, or the default if
        /// unbound.
        /// </summary>
        internal static float AllyCooldown(Ability id)
        {
            int index=Array.IndexOf(Summoners,id); if(index<0) return 0f;
            return Plugin.Online ? DefaultMusterSeconds[index] : musterSettings[index]?.Value ?? DefaultMusterSeconds[index];
        }
        /// <summary>
        /// Swarmlord and Shadowsun field two summons, other summoners one, and everyone else none.
        /// </summary>
        internal static int AllyCapacity(Ability id)
        {
            return !CanSummon(id) ? 0 : id==Ability.Swarmlord || id==Ability.Shadowsun ? 2 : 1;
        }
        /// <summary>
        /// Seconds left until musterReady, never negative.
        /// </summary>
        internal float AllyRemaining(Ability id) { return Mathf.Max(0,musterReady[(int)id]-Now); }
        /// <summary>
        /// Builds the summon text with the current cooldown, or an empty string for non-summoners.
        /// </summary>
        internal static string AllyDescription(Ability id)
        {
            if (!CanSummon(id)) return "";
            return " " + Localization.Text("Призыв: ", "Summon: ") + AllyAbilityName(id) + Localization.Text(". Откат ", ". Cooldown ")
                 + AllyCooldown(id) + Localization.Text(" с. Новый призыв доступен после гибели всего отряда.", " s. The squad must be gone before summoning again.");
        }
    }
}
