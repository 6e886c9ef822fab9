/*
 * Runs a hero's secondary skill and works out, for each action, whether it can be used now, and if
 * not, why and for how long. It also carries out developer commands and maps god heroes to their
 * resource and ultimate texts. CastSecondary sends summoning heroes and a few special cases to
 * their own handlers before the per-hero switch; a successful cast then sets a cooldown in
 * secondaryReady. Availability repeats several of the cast's target and landing checks so the
 * interface can report a reason before input is sent. DeveloperAction calls RefreshAdminBuild
 * first, then writes to the same cooldown arrays and charge fields that Availability reads.
 */
using System;
using System.IO;
using System.Linq;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using Object = UnityEngine.Object;

namespace CyroTix;

public sealed partial class CombatState : MonoBehaviour
{
    /// <summary>
    /// Heroes handled by the first three branches return before the cooldown check and the cooldown
    /// stamp at the end, so their timing lives elsewhere. Every early return inside the switch also
    /// skips the stamp, so a cancelled cast costs no cooldown.
    /// </summary>
    void CastSecondary(Ability id)
    {
        // Heroes whose main skill summons take the secondary input as a main cast, and none of the
        // checks below apply.
        if (MainSummons(id))
        {
            CastMain(id);
            return;
        }
        // Trazyn and Shadowsun muster instead; DeveloperAction clears musterReady for them before
        // a forced secondary, which shows the muster has its own timer.
        if (id is Ability.Trazyn or Ability.Shadowsun)
        {
            TryMuster(id);
            return;
        }
        // Availability reports the Imperator's slash series from imperialSlashes and
        // imperialSlashUntil, not from the stamp this method sets.
        if (id == Ability.Imperator)
        {
            ImperialSlash(transform.position);
            return;
        }
        // While on cooldown the input is dropped silently: nothing is cast and nothing is stamped.
        if (ActionRemaining(id, AbilityAction.Secondary) > 0f) return;
        // A repeatable secondary pressed during an active rule whose repeat is age-based or
        // eternal is used up here. Only Malcador gets a cooldown (9 s base), and no other effect
        // runs.
        if (CanRepeatAction(id, AbilityAction.Secondary) && Active(out HeroRule repeat) && (RepeatAge(repeat) || RepeatEternal(repeat)))
        {
            if (id == Ability.Malcador) secondaryReady[(int)id] = Now + PowerProfiles.Cooldown(9f);
            return;
        }
        // These heroes leave without a cooldown. Any hero the switch does not match leaves the
        // same way through default.
        if (id == Ability.Malcador || id == Ability.Cegorach || id == Ability.Deceiver || id == Ability.Tzeentch || id == Ability.Khorne) return;
        // aim is a point up to 15 units along the aim. Khaine's burn and the final visual use it,
        // and Angron recomputes it with his own reach.
        Vector2 origin = transform.position, direction = Aim, aim = AimPoint(origin, 15f);
        switch (id)
        {
            case Ability.Sanguinius:
                // While flying, Sanguinius also throws fragments at -17 and +17 degrees, plus a
                // straight one once Developed, so three fragments in total.
                if (Flying)
                    foreach (float angle in Developed(id) ? new[] { -17f, 0f, 17f } : new[] { -17f, 17f })
                        HeroMissile.LaunchFragment(Player, id, origin, (Vector2)(Quaternion.Euler(0f, 0f, angle) * direction), null, 12f);
                // The wall point is searched over the same 13 units as the beam. The burst is set
                // 0.35 units back toward the caster so it goes off on the near side of the
                // surface.
                RaycastHit2D wall=Combat.FindWall(origin,origin+direction*13f);Beam(id,origin,direction,13f,.65f,23f,8f);if(wall.collider) Burst(id,wall.point-direction*.35f,2.1f,15f,8f);break;
            case Ability.Lucius:
                Player lash = AimTarget(origin, direction, 15f);
                // With no target, or with line of sight blocked, the cast is abandoned before any
                // cooldown is set.
                if (!lash || !Combat.Visible(origin, lash)) return;
                Combat.Bonus(Player, lash, 18f, id);Combat.Pull(Player, lash, origin, 10f);HeroVisuals.Emit(id,origin,lash.transform.position,1,.35f);break;
            case Ability.Mortarion:
                Beam(id,origin,direction,5.4f,1.8f,24f,10f,Affliction.Decay,2.2f,3f);PoisonZone(id,ForwardPoint(origin,direction,3f),6f,2.55f,2.8f);break;
            case Ability.Nurgle:
                // Places four zones at 2, 4, 6 and 8 units ahead; the last argument grows by 0.12
                // per zone, from 0.12 to 0.48.
                for(int i=1;i<=4;i++)PoisonZone(id,ForwardPoint(origin,direction,i*2f),30f,2.4f,2.8f,i*.12f);break;
            case Ability.Magnus:
                Field(id,Power.GodPrison,origin,1.7f,3.6f,18f,true);break;
            case Ability.Ghazghkull:
                Burst(id,origin,4.2f,22f,15f);ArmFollow(id,origin);break;
            case Ability.Angron:
                // Reach is 15 plus DevelopmentBonus. If Move fails the cast is cancelled;
                // otherwise the beam covers exactly the distance from the start point to the
                // landing point.
                aim=AimPoint(origin,15f+DevelopmentBonus(id));if(!Move(aim))return;Beam(id,origin,Aim,Vector2.Distance(origin,aim),1.1f,23f,12f);break;
            case Ability.Slaanesh:
            {
                Beam(id,origin,direction,7f,1.8f,23f,9f);
                // The target search uses the beam's length of 7 and its 1.8 width argument, so
                // only a player in the beam's path resonates.
                Player symphony=AimTarget(origin,direction,7f,1.8f);
                if(symphony && Combat.Visible(origin,symphony)) Resonate(symphony);
                ArmFollow(id,origin);
                break;
            }
            case Ability.VoidDragon:
                // The follow-up strike and the visual are placed at a pocket point 5 units ahead,
                // not at the caster.
                Beam(id,origin,direction,13f,.9f,28f,11f);Vector2 pocket=ForwardPoint(origin,direction,5f);ArmFollow(id,pocket,2);HeroVisuals.Emit(id,pocket,pocket+Vector2.up,31,3f);break;
            case Ability.Nightbringer:
            {
                // The aim is stored before the blink; the beam then starts at the landing point
                // and runs on in that stored direction.
                Vector2 from = Aim,destination;
                if (!BlinkToCursor(id, 23f, out destination)) return;
                ArmFollow(id,origin); Beam(id, destination, from, 7.5f, 1.35f, 32f, 5f);
                break;
            }
            case Ability.Khaine:
                // The burn goes to everyone within 3.1 of the aim point, whether or not the beam
                // hit them.
                Beam(id,origin,direction,12f,2.4f,43f,11f);foreach(Player target in Combat.Nearby(Player,aim,3.1f))BattleSystems.Inflict(Player,target,id,Affliction.Burn,2.4f,12f);break;
            case Ability.Ynnead:
                // Three shots at -14, 0 and +14 degrees, scheduled at 0, 0.22 and 0.44 s.
                for (int i=-1;i<=1;i++) Schedule(id,(i+1)*.22f,origin,(Vector2)(Quaternion.Euler(0f,0f,i*14f)*direction),13f,28f);break;
            default:return;
        }
        // Only casts that finished reach this line. Gods get a 9 s base cooldown, all others 8 s,
        // and both go through PowerProfiles.Cooldown.
        secondaryReady[(int)id] = Now + PowerProfiles.Cooldown(DivineDraft.IsGod(id)?9f:8f);
        HeroVisuals.Emit(id,origin,aim,1,.33f);
    }
    /// <summary>
    /// The checks run in order and the first reason found wins, so stasis hides a cooldown, for
    /// example. A parameterless result means usable; the repeats form means usable again within a
    /// window; a text, with or without time left, means blocked.
    /// </summary>
    internal AbilityAvailability Availability(AbilityAction action)
    {
        Ability id = Selected;
        if (!Acting || id == Ability.Count) return new AbilityAvailability("Вне боя");
        if (Frozen) return new AbilityAvailability("Стазис");
        // Switching heroes needs more than one choice and an expired switch timer. With one
        // choice, that reason is shown whatever the timer says.
        if (action == AbilityAction.Hero) return choices.Count > 1 && switchReady <= Now ? new() : choices.Count <= 1 ? new("Один персонаж") : new("Откат", switchReady - Now);
        if (WarHero(id)) return WarAvailability(id, action);
        // DarkKing reads DarkPhase and every other hero reads TechnologyForm. The phase picks the
        // action name, so an empty name means the current form has no such action.
        int phase = id == Ability.DarkKing ? DarkPhase : TechnologyForm;
        if (ActionName(id, action, phase).Length == 0) return new("Нет навыка");
        if (action == AbilityAction.Evolution)
        {
            // Phase 3 is the last form, so evolving stops there; before that, the evolution timer
            // must run down to zero.
            if (phase >= 3) return new("Последняя форма");
            float left = id == Ability.DarkKing ? DarkEvolution : TechnologyEvolution;
            return left <= 0f ? new() : new("До формы", left);
        }
        bool repeated = CanRepeatAction(id, action);
        float remaining = ActionRemaining(id, action);
        if ((id == Ability.DarkKing || id == Ability.DarkAgeHumanity))
        {
            // While either hero is changing form, every action is locked, and the time left in the
            // change is reported.
            float evoLeft = id == Ability.DarkKing ? darkFormLock : technologyTransformUntil;
            if (evoLeft > Now) return new("Переход формы", evoLeft - Now);
            // && binds tighter than ||, so DarkKing is locked for every action while
            // darkUltimateStage > 0, while DarkAgeHumanity is locked only for its ultimate while
            // technologyProtocol is nonzero.
            if (id == Ability.DarkKing && darkUltimateStage > 0 || (id == Ability.DarkAgeHumanity && action == AbilityAction.Ultimate && technologyProtocol != 0)) return new("Идёт ультимейт");
            if (action == AbilityAction.Absolute)
            {
                if (remaining > 0f) return new("Откат", remaining);
                if (!CursorLanding(id == Ability.DarkKing ? DarkShiftRange : TechJumpRange, out _)) return new("Нет точки");
                // A ready absolute jump reports the hero's repeat count and window instead of a
                // plain ready state.
                return id == Ability.DarkKing ? new(repeats: DarkRepeatCount, repeatWindow: DarkRepeatTime) : new(repeats: TechRepeatCount, repeatWindow: TechRepeatTime);
            }
            // In phase 2, DarkKing's primary, once off cooldown, also needs a landing point within
            // 28 units.
            if (id == Ability.DarkKing && phase == 2 && action == AbilityAction.Primary && remaining <= 0f && !CursorLanding(28f, out _)) return new("Нет точки");
        }
        if (action == AbilityAction.Ultimate)
        {
            // Gods have a single-use ultimate tracked by DivineUsed. For both branches, energy
            // counts as full from 0.999.
            if (DivineDraft.IsGod(id))
            {
                if (!DivineDraft.Ultimates) return new("Отключён");
                if (DivineUsed(id)) return new("Использован");
                if (id == Ability.DarkAgeHumanity && remaining > 0f) return new("Откат", remaining);
                if (DivineEnergy < .999f) return new("Накопление энергии");
            }
            else
            {
                if (ultimatePulses > 0) return new("Идёт ультимейт");
                if (UltimateCharge < .999f) return new("Накопление энергии");
            }
            return new();
        }
        // During the slash window, slashes left are shown as repeats. When none are left, the
        // series is reported as finished, together with the cooldown.
        if (id == Ability.Imperator && action == AbilityAction.Secondary && imperialSlashUntil > Now)
        {
            if (imperialSlashes <= 0) return new("Серия завершена", remaining);
            return new(repeats: imperialSlashes, repeatWindow: imperialSlashUntil - Now);
        }
        // Cooldown blocks unless the action can be repeated. A secondary is blocked by cooldown
        // even when it is repeatable.
        if (remaining > 0f && (!repeated || action == AbilityAction.Secondary)) return new("Откат", remaining);
        if ((id == Ability.Belakor && action == AbilityAction.Special && !CursorLanding(21f, out _)) ||
            (id == Ability.HorusAscended && action == AbilityAction.Absolute && !CursorLanding(22f, out _)))
            return new("Нет точки");
        if (RequiresActive(id, action) && !repeated) return new("Сначала основной навык");
        // Covers the summoning primary of summon heroes and the muster secondary of Trazyn and
        // Shadowsun. A living squad from the same hero blocks it, and so does a total above four
        // allies. For example, 3 alive plus a cost of 2 makes 5, which reports the limit.
        if (MainSummons(id) && action == AbilityAction.Primary || action == AbilityAction.Secondary && id is Ability.Trazyn or Ability.Shadowsun)
        {
            BattleAlly[] spawned = BattleAlly.Inspect(Player);
            if (spawned.Any(member => member.Summoner == id))
                return new("Отряд жив");
            int cost = AllyCapacity(id);
            if (spawned.Length + cost > 4)
                return new("Лимит отряда");
            return new();
        }
        Vector2 origin = transform.position;
        if (SignatureOn(id, action) && HeroRework.TryGet(id, out HeroSignature signature))
        {
            SignatureCast cast = signature.Cast;
            // Arc, hook and leech signatures need an aimed target within 11 units; Abaddon is
            // exempt.
            if ((cast == SignatureCast.Arc || cast == SignatureCast.Hook || cast == SignatureCast.Leech) && id != Ability.Abaddon && !AimTarget(origin, Aim, 11f, 1.18f)) return new("Нет цели");
            if (cast == SignatureCast.Blink && !CursorLanding(14f, out _)) return new("Нет точки");
        }
        if (action == AbilityAction.Special && !SignatureOn(id, action))
        {
            // Both the is-pattern and the && apply to the same id, so Nurgle and the Imperator
            // cannot use Special while any mode is active.
            if (id is Ability.Nurgle or Ability.Imperator && Active(out _)) return new("Другой навык активен");
            if (id == Ability.Trazyn && !BattleAlly.Inspect(Player).Any(member => member.Summoner == id)) return new("Нет бойца");
            // Khorne needs a player within 5.5 units; Nightbringer needs an aimed target within 11
            // units.
            if (id == Ability.Khorne && Combat.Nearby(Player, origin, 5.5f).Count == 0 || id == Ability.Nightbringer && !AimTarget(origin, Aim, 11f, 2.25f)) return new("Нет цели");
        }
        if (action == AbilityAction.Secondary && id == Ability.Nightbringer && !CursorLanding(23f, out _)) return new("Нет точки");
        if (action == AbilityAction.Secondary && id == Ability.Lucius && !AimTarget(origin, Aim, 15f)) return new("Нет цели");
        if (action == AbilityAction.Primary)
        {
            // Absolute heroes may start their primary while another mode is active; everyone else
            // must wait unless repeating.
            if (!repeated && Active(out _) && !DivineDraft.IsAbsolute(id)) return new("Другой навык активен");
            if (HeroRules.TryGet(id, out HeroRule rule))
            {
                // The landing range is 18 for Lion and 15 for Veil. Portal, and GodBlink only when
                // repeating, use rule.Range + 8, so a Range of 10 needs a point within 18. A range
                // of 0 skips the landing check.
                float occupied = id == Ability.Lion ? 18f : rule.Power==Power.Veil ? 15f : rule.Power==Power.Portal || rule.Power==Power.GodBlink && repeated ? rule.Range+8f : 0f;
                if (occupied > 0f && !CursorLanding(occupied, out _)) return new("Нет точки");
            }
            // A repeatable primary with charges left reports those charges and the shared
            // Remaining window.
            if (repeated && charges > 0) return new(repeats: charges, repeatWindow: Remaining);
        }
        return new();
    }
    /// <summary>
    /// LastSpawnResult is static, so the last spawn message is shared by all instances, not kept
    /// per player.
    /// </summary>
    internal static void RecordSpawn(string result)
    {
        LastSpawnResult = result;
    }

    /// <summary>
    /// The choices and build are rebuilt before any developer action so that Selected reflects the
    /// current settings. The formation is updated only while acting.
    /// </summary>
    internal void RefreshAdminBuild()
    {
        Choices();
        ReadBuild();
        if (Acting) UpdateFormation();
        DivineVisuals.UpdatePlayer(Player);
        DivineVisuals.Refresh(Player);
    }
    /// <summary>
    /// Returns whether the command took effect. Outside combat nothing runs, and only Spawn and
    /// Muster leave a message explaining why.
    /// </summary>
    internal bool DeveloperAction(AdminAction action, int parameter)
    {
        if (!Acting)
        {
            if (action is AdminAction.Spawn or AdminAction.Muster) LastSpawnResult = "Владелец недоступен или бой ещё не начался.";
            return false;
        }
        RefreshAdminBuild();
        Ability id = Selected;
        switch (action)
        {
            // Health is set to Max directly, whatever its current value.
            case AdminAction.Heal:Player.data.health=Max;return true;
            case AdminAction.Cooldowns:ClearAdminCooldowns();return true;
            // Fills the resource this hero actually spends, following the same split DivineEnergy
            // reads: worship, compute, god charge or the regular ultimate charge.
            case AdminAction.Energy:
                if (id == Ability.Count) return false;
                if (id == Ability.DarkKing) worship = 1f;
                else if (id == Ability.DarkAgeHumanity) compute = 1f;
                else if (DivineDraft.IsGod(id)) divCharge = 1f;
                else ultimateCharge = 1f;
                return true;
            case AdminAction.Select:
                // -1 selects the first choice. Any other value is read as an ability, and one
                // missing from choices fails.
                if (parameter == -1) { SelectHero(0); return true; }
                int index = choices.IndexOf((Ability)parameter);
                if (index < 0) return false;
                SelectHero(index);
                return true;
            // Objects this player created are removed first, then state is reset and the build is
            // read again.
            case AdminAction.Purge:CleanupAdminObjects();ResetState(false,false);RefreshAdminBuild();return true;
            case AdminAction.ClearAllies:foreach(BattleAlly item in BattleAlly.Inspect(Player)) item.CancelSpawn();LastSpawnResult="Юниты владельца удалены.";return true;
            case AdminAction.Spawn:
                return SpawnSample(parameter);
            // TryMuster runs only when CanSummon passes.
            case AdminAction.Muster:return CanSummon(id)&&TryMuster(id);
            // Moves the player 4 units along the aim; the result of Move is returned.
            case AdminAction.Teleport:return Move(ForwardPoint(transform.position,Aim,4f));
            case AdminAction.Fire:
                // Firing needs a gun and a weapon hero; the shot goes through gun.Attack.
                Gun gun = Player.data.weaponHandler.gun; if (!gun || WeaponHero==Ability.Count) return false;
                return gun.Attack(0f,true);
            default:
                // The remaining commands force hero skills and need a HeroRule for the selected
                // hero.
                if (id == Ability.Count || !HeroRules.TryGet(id, out HeroRule rule)) return false;
                if (action is AdminAction.Primary or AdminAction.Flight or AdminAction.Transform)
                {
                    // Flight needs rule.Flight. Transform is allowed only for gods or Berserk
                    // heroes.
                    if (action==AdminAction.Flight && !rule.Flight || action==AdminAction.Transform && !DivineDraft.IsGod(id) && rule.Power!=Power.Berserk) return false;
                    // Clears the main and muster cooldowns and ends any other active mode, then
                    // runs the primary. Flight and Transform are also performed as the primary.
                    ready[(int)id]=0f;musterReady[(int)id]=0f;if(active!=id && Active(out _))EndMode(false);PerformAction(AbilityAction.Primary);return true;
                }
                if (action==AdminAction.Secondary && ActionName(id,AbilityAction.Secondary)!="")
                {
                    // Clears the secondary cooldown. Yarrick, Swarmlord and Cawl also get their
                    // main cooldown cleared, and Trazyn and Shadowsun their muster cooldown,
                    // before the cast.
                    secondaryReady[(int)id]=0f;if(id is Ability.Yarrick or Ability.Swarmlord or Ability.Cawl)ready[(int)id]=0f;
                    if(id is Ability.Trazyn or Ability.Shadowsun)musterReady[(int)id]=0f;PerformAction(AbilityAction.Secondary);return true;
                }
                // Fills no energy, so the ultimate still goes through its own checks; the Energy
                // command fills it first.
                if (action==AdminAction.Ultimate){PerformAction(AbilityAction.Ultimate);return true;}
                return false;
        }
    }
    /// <summary>
    /// Zeroes all six cooldown arrays. Charges, energy, the ultimate state and the hero switch
    /// timer are left as they are.
    /// </summary>
    void ClearAdminCooldowns()
    {
        System.Array.Clear(ready, 0, ready.Length);
        System.Array.Clear(secondaryReady, 0, secondaryReady.Length);
        System.Array.Clear(signatureReady, 0, signatureReady.Length);
        System.Array.Clear(specialReady, 0, specialReady.Length);
        System.Array.Clear(darkReady, 0, darkReady.Length);
        System.Array.Clear(musterReady, 0, musterReady.Length);
    }
    /// <summary>
    /// Each ally kind is paired with the hero that owns it; an unknown kind returns false and
    /// leaves LastSpawnResult unchanged. The current ally count becomes the new index, and four or
    /// more refuses. An exception is recorded as its base message and then rethrown.
    /// </summary>
    bool SpawnSample(int parameter)
    {
        Ability owner;
        AllyKind kind = (AllyKind)parameter;
        switch (kind)
        {
            case AllyKind.Cadian:
            case AllyKind.Krieg:
                owner=Ability.Yarrick;break;
            case AllyKind.Gaunt: owner=Ability.Swarmlord;break;
            case AllyKind.Immortal:
            case AllyKind.Warrior: owner=Ability.Trazyn;break;
            case AllyKind.GunDrone:
            case AllyKind.ShieldDrone: owner=Ability.Shadowsun;break;
            case AllyKind.Kastelan: owner=Ability.Cawl;break;
            default:return false;
        }
        int index=BattleAlly.Count(Player);
        if(index>=4)
        {
            LastSpawnResult="Достигнут лимит четырёх союзников.";
            return false;
        }
        try
        {
            BattleAlly ally=BattleAlly.Create(Player,owner,kind,index);
            LastSpawnResult=ally?string.Format("Объект создан · {0:0} ОЗ · {1}",ally.HitPoints,ally.transform.position):"Создание отклонено. Не найдено свободное место рядом с игроком.";
            return ally;
        }
        catch(Exception error)
        {
            LastSpawnResult=error.GetBaseException().Message;
            throw;
        }
    }
    /// <summary>
    /// Clears this player's missiles, then resets every status in every player whose Source is this
    /// player. With the default Count, all abilities are cleared; otherwise only statuses with the
    /// given Id are.
    /// </summary>
    internal void CleanupAdminObjects(Ability removed=Ability.Count)
    {
        HeroMissile.ClearAdmin(Player,removed);
        if(!PlayerManager.instance)return;
        foreach(Player player in PlayerManager.instance.players)
        {
            if(!player)continue;CombatState state=player.GetComponent<CombatState>();if(state is null)continue;
            for(int slot=0;slot<state.statuses.Length;slot++)
                if(state.statuses[slot].Source==Player&&(removed==Ability.Count||state.statuses[slot].Id==removed))
                    state.statuses[slot]=new();
        }
    }

    /// <summary>
    /// Reads and writes godCharge for the selected god. For any other hero the getter returns 0 and
    /// the setter does nothing.
    /// </summary>
    float divCharge { get => DivineDraft.IsGod(Selected) ? godCharge[(int)Selected] : 0f; set { if (DivineDraft.IsGod(Selected)) godCharge[(int)Selected]=value; } }

    /// <summary>
    /// Any hero not listed falls back to the generic divine energy name.
    /// </summary>
    internal static string DivineResourceName(Ability id) => id switch
    {
        Ability.Imperator => "Психическая мощь",
        Ability.Khorne => "Ярость",
        Ability.Nurgle => "Чумная плоть",
        Ability.Tzeentch => "Нити судьбы",
        Ability.Slaanesh => "Резонанс",
        Ability.VoidDragon => "Плотность материи",
        Ability.Nightbringer => "Украденная жизнь",
        Ability.Deceiver => "Обман",
        Ability.Khaine => "Жар кузницы",
        Ability.Ynnead => "Души",
        Ability.HorusAscended => "Покровительство Пантеона",
        _ => "Божественная энергия"
    };
    /// <summary>
    /// Returns a multiplier from the hero's current state; it is never below 1 and is 1 by default.
    /// For example, Nightbringer below 55% of Max health gets 1.45.
    /// </summary>
    float ResourceTempo(Ability id)
    {
        switch (id)
        {
            case Ability.Imperator: return Active(out _)?1.3f:1f;
            case Ability.Khorne: return Active(out _)?1.45f:1f;
            case Ability.Nurgle: return InSporeField(transform.position)?1.7f:1f;
            case Ability.Tzeentch: return PortalOpen?1.6f:1f;
            case Ability.Slaanesh: return charges>0 && Active(out _)?1.45f:1f;
            case Ability.VoidDragon: return fieldId==id && fieldUntil>Now?1.6f:1f;
            case Ability.Nightbringer: return Player.data.health<Max*.55f?1.45f:1f;
            case Ability.Deceiver: return summons.Any(s=>s && s.Live)?1.45f:1f;
            case Ability.Khaine: return Active(out _) || fieldId==id && fieldUntil>Now?1.5f:1f;
            case Ability.Ynnead: return ghostSaved?1.65f:1f;
            default: return 1f;
        }
    }

    /// <summary>
    /// DarkKing reads worship, DarkAgeHumanity reads Compute, and everyone else reads divCharge,
    /// which is 0 for heroes that are not gods.
    /// </summary>
    internal float DivineEnergy => Selected == Ability.DarkKing ? worship : Selected == Ability.DarkAgeHumanity ? Compute : divCharge;
    
    /// <summary>
    /// spentGod is indexed by the ability's integer value.
    /// </summary>
    internal bool DivineUsed(Ability id) => spentGod[(int)id];

    /// <summary>
    /// DarkKing borrows its phase-1 ultimate action name. The Imperator and HorusAscended entries
    /// are plain strings rather than Localization.Text pairs, and heroes not listed get an empty
    /// string.
    /// </summary>
    internal static string DivineUltimateName(Ability id) => id switch
    {
        Ability.DarkKing => DarkActionName(AbilityAction.Ultimate, 1),
        Ability.Imperator => "Астрономикон",
        Ability.Khorne => Localization.Text("Трон черепов", "Skull Throne"),
        Ability.Tzeentch => Localization.Text("Переписывание реальности", "Rewrite Reality"),
        Ability.Slaanesh => Localization.Text("Кульминация симфонии", "Symphonic Finale"),
        Ability.Nurgle => Localization.Text("Пандемия миров", "Great Pandemic"),
        Ability.VoidDragon => Localization.Text("Сердце сингулярности", "Heart of the Singularity"),
        Ability.Nightbringer => Localization.Text("Жатва последнего часа", "Harvest of the Final Hour"),
        Ability.Deceiver => Localization.Text("Раскол реальности", "Fractured Reality"),
        Ability.Khaine => Localization.Text("Расплавленная корона", "Molten Crown"),
        Ability.Ynnead => Localization.Text("Последнее шествие", "The Last Procession"),
        Ability.HorusAscended => "Вознесение Воителя",
        _ => ""
    };

    /// <summary>
    /// Static description texts in Russian only; heroes not listed get an empty string.
    /// </summary>
    internal static string DivineUltimateDescription(Ability id) => id switch
    {
        Ability.DarkKing => "Четыре импульса с растущим радиусом и направленные разрезы. Последняя фаза добавляет пятый удар.",
        Ability.Imperator => "Поднимает Императора и направляет луч до 2,6 с. Завершает канал широким ударом и взрывом в точке прицеливания.",
        Ability.Khorne => "Пять волн с нарастающим радиусом. Полный заряд также запускает боевую форму, если другой режим не активен.",
        Ability.Nurgle => "Усиливает имеющиеся чумные очаги и создаёт новые на 8 с. Восстанавливает до 30% максимального здоровья при активации.",
        Ability.Tzeentch => "Создаёт аномалию радиусом 8,5. Она притягивает цели, испускает три импульса и взрывается через 4,3 с.",
        Ability.Slaanesh => "Выпускает веер из пяти последовательных резонансных атак.",
        Ability.VoidDragon => "Бьёт лучом и создаёт сингулярность. Сингулярность притягивает цели и взрывается через 5,2 с.",
        Ability.Nightbringer => "Рассекает арену. Попадание восстанавливает до 35% максимального здоровья. Следом проходит второй разрез.",
        Ability.Deceiver => "Оставляет разлом в точке отхода, создаёт второй в точке безопасного выхода и последовательно обрушивает до трёх разломов в позициях живых двойников.",
        Ability.Khaine => "Рассекает цели по прицелу и оставляет поле жара радиусом 6,5 на 4,3 с.",
        Ability.Ynnead => "Выпускает три духовные волны и восстанавливает до 24% максимального здоровья.",
        Ability.HorusAscended => "Залп Кхорна, заражение Нургла, перехват Тзинча, серия Слаанеш и заключительный удар.",
        _ => ""
    };
}
