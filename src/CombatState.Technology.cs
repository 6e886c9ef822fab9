/*
 * Implements the combat behaviour of a hero that evolves through three forms. It searches for
 * teleport landing spots and reduces incoming damage through adaptation, a temporary armor pool
 * and a single revival. It casts form-specific abilities and ticks their timed effects each frame.
 * Most effects are float deadlines compared against Now, and ResetTechnologyPoint zeroes them
 * between points. Form changes and gravity nodes are sent to other clients by RPC. The static
 * activeTechnologyNodes collection lets DeflectTechnologyNode bend enemy shots toward any
 * registered instance's nodes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Photon.Pun;
using TMPro;
using UnboundLib;
using UnboundLib.Networking;
using UnboundLib.Utils;
using UnityEngine;
using UnityEngine.UI;

namespace CyroTix
{
  public sealed partial class CombatState : MonoBehaviour
  {
    /// <summary>
    /// Clamps the request to the range and the arena and tests it directly. If that spot is
    /// blocked, it searches rings of 16 candidates 22.5° apart, with radii growing by 0.38 up to
    /// 5.2. The first ring holding any clear candidate wins, taking the candidate nearest the
    /// requested point, so a farther ring is never tried once a nearer one succeeds. On failure,
    /// position stays at origin.
    /// </summary>
    internal static bool TryLanding(Player player, Vector2 origin, Vector2 requested, float range, out Vector2 position)
    {
      position = origin;
      // The negated comparison also rejects a NaN range.
      if (!(range > 0f) || float.IsNaN(requested.x) || float.IsNaN(requested.y) || float.IsInfinity(requested.x) || float.IsInfinity(requested.y))
        return false;
      Vector2 delta = requested - origin;
      // Requests shorter than 0.2 units (0.2² = 0.04) count as no jump.
      if (delta.sqrMagnitude < 0.04f)
        return false;
      // The collision radius follows horizontal scale: 1 gives 0.54, 3 clamps to 1, and 0.5 clamps
      // up to 0.52.
      float radius = Mathf.Clamp(Mathf.Abs(player.transform.lossyScale.x) * 0.54f, 0.52f, 1f);
      Vector2 desired = origin + Vector2.ClampMagnitude(delta, range);
      desired.x = Mathf.Clamp(desired.x, -ArenaX, ArenaX);
      desired.y = Mathf.Clamp(desired.y, ArenaBottom, ArenaTop);
      if (LandingClear(player, origin, desired, range, radius))
      {
        position = desired;
        return true;
      }
      for (float distance = 0.38f; distance <= 5.2f; distance += 0.38f)
      {
        bool found = false;
        float errorSqr = float.PositiveInfinity;
        for (int sample = 0; sample < 16; sample++)
        {
          float angle = sample * Mathf.PI / 8f;
          Vector2 candidate = desired + new Vector2(Mathf.Cos(angle), Mathf.Sin(angle)) * distance;
          // A non-positive dot product drops candidates level with or behind the origin relative
          // to the jump direction, so the fallback never lands backwards.
          if (Vector2.Dot(candidate - origin, delta) <= 0f || !LandingClear(player, origin, candidate, range, radius))
            continue;
          float candidateError = (candidate - requested).sqrMagnitude;
          if (candidateError >= errorSqr)
            continue;
          errorSqr = candidateError;
          position = candidate;
          found = true;
        }
        if (found)
          return true;
      }
      return false;
    }

    /// <summary>
    /// A target passes only if it lies inside the arena, is between 0.2 units and range (plus 0.03
    /// of squared slack for clamping rounding) from origin, and overlaps no solid collider except
    /// the player's own.
    /// </summary>
    private static bool LandingClear(Player player, Vector2 origin, Vector2 target, float range, float radius)
    {
      if (Mathf.Abs(target.x) > ArenaX || target.y < ArenaBottom || target.y > ArenaTop)
        return false;
      float distanceSqr = (target - origin).sqrMagnitude;
      if (distanceSqr < 0.04f || distanceSqr > range * range + 0.03f)
        return false;
      int count = Physics2D.OverlapCircleNonAlloc(target, radius, landingHits, landingLayers);
      // A full buffer means overlaps may have been cut off, so the spot is treated as blocked.
      if (count == landingHits.Length)
        return false;
      for (int index = 0; index < count; index++)
      {
        Collider2D collider = landingHits[index];
        if (collider && !collider.isTrigger && collider.GetComponentInParent<Player>() != player)
          return false;
      }
      // Points at y -15.75 or below are accepted only if a wall cast straight down to -19.1 finds
      // ground beneath them.
      return target.y > -15.75f || Combat.FindWall(target, new Vector2(target.x, -19.1f)).collider;
    }

    /// <summary>
    /// Moves the player instantly, writing both the physics position and the transform. Wall
    /// collision is ignored for two frames so the collider is not pushed back out. Motion is zeroed
    /// and sinceGrounded is reset.
    /// </summary>
    private void TeleportTo(Vector2 destination)
    {
      CharacterData data = Player.data;
      PlayerCollision collision = Player.GetComponentInChildren<PlayerCollision>();
      if (collision)
        collision.IgnoreWallForFrames(2);
      data.playerVel.position = destination;
      transform.position = destination;
      PlayerMotion(data.playerVel) = Vector2.zero;
      data.sinceGrounded = 0f;
    }

    private bool BlinkToCursor(Ability id, float range, out Vector2 landing)
    {
      // Nothing moves, and no visual is emitted, unless CursorLanding yields a landing.
      if (!CursorLanding(range, out landing))
        return false;
      Vector2 from = Player.data.playerVel.position;
      TeleportTo(landing);
      HeroVisuals.Emit(id, from, landing, 47, 0.68f);
      return true;
    }

    /// <summary>
    /// Gains are throttled: while this hero is acting, at most one gain is applied per 0.22 s, and
    /// gains inside that window are discarded rather than queued. The result is scaled by
    /// PowerProfiles.ResourceGain and clamped to 0..1.
    /// </summary>
    internal void GainCompute(float amount)
    {
      if (Acting && Selected == Ability.DarkAgeHumanity && Now >= technologyChargeAt)
      {
        compute = Mathf.Clamp01(compute + amount * PowerProfiles.ResourceGain);
        technologyChargeAt = Now + 0.22f;
      }
    }
    /// <summary>
    /// Remaining armor as a fraction of Max, or 0 once expired; Max is floored at 1 so the division
    /// cannot be by zero.
    /// </summary>
    internal float TechnologyArmorFraction => technologyArmorUntil <= Now ? 0f : technologyArmor / Mathf.Max(1f, Max);
    internal int TechnologyRevision { get; private set; }
    internal float Compute => compute;
    /// <summary>
    /// Stays 1 until the revival in TechnologyIncoming has been spent.
    /// </summary>
    internal int TechnologyRebuilds => technologyReturned ? 0 : 1;
    internal float TechnologyEvolution => EvolutionRemaining(TechnologyForm, technologyElapsed);

    /// <summary>
    /// Form 1 needs 30 s and form 2 needs 60 s; form 3 never evolves. Example: form 2 with 45 s
    /// elapsed leaves 15.
    /// </summary>
    internal static float EvolutionRemaining(int form, float elapsed)
    {
      return form == 3 ? 0f : Mathf.Max(0f, (form == 1 ? 30f : 60f) - elapsed);
    }

    /// <summary>
    /// form is 1-based.
    /// </summary>
    internal static string TechnologyFormName(int form) { return technologyForms[form - 1]; }
    internal static string TechnologyActionName(AbilityAction action, int form)
    {
      // Returns an empty string when the action index lies past this form's name list, or when the
      // action is Ultimate and ultimates are disabled.
      return (int)action < technologyNames[form - 1].Length && (action != AbilityAction.Ultimate || DivineDraft.Ultimates) ? technologyNames[form - 1][(int)action] : "";
    }

    internal static string TechnologyAmmunition(int form)
    {
      switch (form)
      {
        case 2: return "Гравитационные конструкторы";
        case 1: return "Квантовые пенетраторы";
        default: return "Хронологические дезинтеграторы";
      }
    }

    internal static string TechnologyAmmoDescription(int form)
    {
      switch (form)
      {
        case 2: return Localization.Text("Управление после выстрела через штатный Remote. Попадания создают узлы, связи и гравитационную нестабильность.", "Native Remote steers live rounds. Impacts create linked nodes and gravity instability.");
        case 1: return Localization.Text("Штатный Drill Ammo пробивает ограниченную толщину стен; попадания отмечают цель для последующего наведения.", "Native Drill Ammo penetrates thin walls. Hits mark targets for subsequent tracking.");
        default: return Localization.Text("Штатный Remote, пауза и возврат по записанному пути. При высоком заряде попадание создаёт два осколка; дезинтеграция и сбой ослабляют защиту и движение.", "Native Remote, a short stop and recorded-path recall. High charge splits impacts into two fragments; breach and fault weaken defense and movement.");
      }
    }

    internal static string TechnologyPassive(int form)
    {
      switch (form)
      {
        case 2: return "Самосовершенствующийся интеллект · вычислительная мощность повышает защиту и ремонт. Q даёт запас брони до 30% ОЗ.";
        case 1: return "Адаптивный сверхразум · до пяти уровней адаптации, наноремонт. F поглощает часть урона запасом брони до 28% ОЗ.";
        default: return "Абсолютный сверхразум · предсказание, адаптация и ускоренный ремонт. R даёт временную броню до 33% ОЗ.";
      }
    }

    /// <summary>
    /// Full match reset. It clears per-point state and then also the form, elapsed time, compute,
    /// the spent revival and every cooldown.
    /// </summary>
    internal void ResetTechnologyMatch()
    {
      ResetTechnologyPoint();
      TechnologyForm = 1;
      technologyElapsed = compute = 0f;
      technologyReturned = false;
      Array.Clear(technologyReady, 0, technologyReady.Length);
    }

    /// <summary>
    /// Each call increments TechnologyRevision. It clears every effect deadline, counter, armor
    /// value and tracked collection, and unregisters this instance from the static node collection.
    /// </summary>
    private void ResetTechnologyPoint()
    {
      ++TechnologyRevision;
      technologyModulesUntil = technologySwarmUntil = technologyNodesUntil = technologyRecallUntil = 0f;
      technologyBeaconUntil = technologyTransformUntil = 0f;
      technologyJumps = technologyAdapt = technologyProtocol = 0;
      technologyArmor = technologyArmorUntil = 0f;
      technologyAttacker = null;
      technologyMarks.Clear();
      trackedTechnologyRounds.Clear();
      technologyNodes.Clear();
      activeTechnologyNodes.Remove(this);
      technologyPlatforms.Clear();
      // Only a field that this hero opened is removed from arcFields.
      if (fieldId == Ability.DarkAgeHumanity)
      {
        arcFields.Remove(this);
        fieldId = Ability.Count;
        fieldUntil = 0f;
      }
    }

    /// <summary>
    /// Does nothing at form 3 or while evolution time remains. Per-point state is cleared before
    /// the increment, so effects from the old form do not continue. The 1.25 s transform window
    /// blocks every cast except evolution.
    /// </summary>
    private void EvolveTechnology()
    {
      if (TechnologyForm >= 3 || TechnologyEvolution > 0f)
        return;
      ResetTechnologyPoint();
      technologyElapsed = 0f;
      ++TechnologyForm;
      technologyTransformUntil = Now + 1.25f;
      HeroVisuals.Attach(Ability.DarkAgeHumanity, Player, 27 + TechnologyForm, 1.25f);
      HeroVisuals.Emit(Ability.DarkAgeHumanity, transform.position, (Vector2)transform.position + Vector2.up * 3f, 28, 1.25f);
      if (Plugin.Online)
        NetworkingManager.RPC_Others(typeof(CombatState), nameof(SyncTechnologyForm), Plugin.Point, Player.data.view.ViewID, TechnologyForm);
    }

    [UnboundRPC]
    private static void SyncTechnologyForm(int point, int view, int form)
    {
      if (point != Plugin.Point || form < 2 || form > 3)
        return;
      Player player = Combat.Find(view);
      CombatState state = player ? player.GetComponent<CombatState>() : null;
      if (state && !Combat.Owns(player) && state.Has(Ability.DarkAgeHumanity))
        state.TechnologyForm = Mathf.Max(state.TechnologyForm, form);
    }

    /// <summary>
    /// Adaptation grows by one, up to 5, when the same attacker hits with the same periodic flag
    /// within 7 s; otherwise it resets to 0. The counter is updated before mitigation, so the
    /// current hit already benefits from it.
    /// </summary>
    private Vector2 TechnologyIncoming(Vector2 damage, Player attacker, bool lethal)
    {
      bool periodic = Combat.Periodic;
      technologyAdapt = attacker == technologyAttacker && periodic == technologyAnalyzedPeriodic && Now < technologyAnalysisAt
        ? Mathf.Min(5, technologyAdapt + 1) : 0;
      technologyAttacker = attacker;
      technologyAnalyzedPeriodic = periodic;
      technologyAnalysisAt = Now + 7f;
      // Compute is gained before predictive is read, so this hit's own gain already strengthens
      // its mitigation.
      GainCompute(0.05f + 0.06f * Mathf.Clamp01(damage.magnitude / Max));
      float predictive = TechnologyForm == 1 ? 0f : compute * (TechnologyForm == 2 ? 0.14f : 0.19f);
      // Example: form 1 at adaptation 2 gives 0.12 + 0.168 = 0.288. Form 3 at adaptation 5 with
      // full compute gives 0.12 + 0.42 + 0.19 = 0.73, which caps at 0.61.
      float mitigation = Mathf.Min(0.61f, 0.12f + 0.084f * technologyAdapt + predictive);
      damage *= 1f - mitigation;
      if (technologyArmorUntil > Now)
      {
        // Armor takes at most 58% of the mitigated hit. Example: a hit of 50 against 20 armor
        // absorbs 20 and leaves 30.
        float absorbed = Mathf.Min(technologyArmor, damage.magnitude * 0.58f);
        technologyArmor -= absorbed;
        damage = damage.normalized * Mathf.Max(0f, damage.magnitude - absorbed);
      }
      // The one-time revival cancels a lethal hit entirely and sets health to 64% of Max.
      if (lethal && !technologyReturned && damage.magnitude >= Player.data.health)
      {
        technologyReturned = true;
        Player.data.health = Max * 0.64f;
        HeroVisuals.Attach(Ability.DarkAgeHumanity, Player, 28, 1.25f);
        return Vector2.zero;
      }
      return damage;
    }

    /// <summary>
    /// Some follow-up presses are free and report 0: Absolute while bonus jumps remain; the form 1
    /// Special while its own purge field holds captures; and the form 3 Primary while the recall
    /// window is open. Everything else reports time until ready.
    /// </summary>
    private float TechnologyRemaining(AbilityAction action)
    {
      if (action == AbilityAction.Evolution)
        return TechnologyEvolution;
      if (action == AbilityAction.Absolute && TechRepeatCount > 0) return 0f;
      if (TechnologyForm == 1 && action == AbilityAction.Special && fieldId == Ability.DarkAgeHumanity && fieldPower == Power.GodPurge && fieldUntil > Now && captures > 0) return 0f;
      if (TechnologyForm == 3 && action == AbilityAction.Primary && technologyRecallUntil > Now) return 0f;
      return Mathf.Max(0f, technologyReady[(int)action] - Now);
    }
    /// <summary>
    /// Evolution bypasses both the transform lock and cooldowns. Other actions are blocked during
    /// transformation or cooldown. The early returns in the Ultimate and Absolute branches leave
    /// the cooldown and compute untouched.
    /// </summary>
    private void CastTechnology(AbilityAction action)
    {
      if (action == AbilityAction.Evolution)
      {
        EvolveTechnology();
        return;
      }
      if (technologyTransformUntil > Now || TechnologyRemaining(action) > 0f) return;
      Vector2 center = transform.position;
      Vector2 aim = Aim;
      Vector2 area = AimPoint(center, 20f);
      if (action == AbilityAction.Ultimate)
      {
        // Needs full compute (0.999 tolerates float error) and no protocol in progress. All
        // compute is spent, and the protocol step is scheduled 0.48 s later. The shield fraction
        // is 0.25 in form 1 and 0.33 in form 3.
        if (!DivineDraft.Ultimates || compute < 0.999f || technologyProtocol != 0) return;
        compute = 0f;
        technologyProtocol = 1;
        technologyProtocolAt = Now + 0.48f;
        ArmTechnologyShield(.21f + TechnologyForm * .04f, 4.1f);
        HeroVisuals.Emit(Ability.DarkAgeHumanity, center, center + aim * (3.4f + TechnologyForm), TechnologyProtocolVisual, 1.15f);
      }
      else if (action == AbilityAction.Absolute)
      {
        if (!TechnologyJump(center, aim)) return;
      }
      else if (TechnologyForm == 1)
      {
        if (action == AbilityAction.Primary) DeployTechnologyModules(center, aim, 5f, false);
        if (action == AbilityAction.Secondary) StartNanites(center);
        if (action == AbilityAction.Special)
        {
          // A second press while the field has captures fires up to six fragments and closes the
          // field. Otherwise the press arms a 28% shield and opens a new field.
          if (fieldId == Ability.DarkAgeHumanity && fieldUntil > Now && captures > 0)
          {
            TechnologyVolley(center, aim, Mathf.Min(6, captures), 19f);
            fieldUntil = 0f;
          }
          else
          {
            ArmTechnologyShield(.28f, 3.8f);
            Field(Ability.DarkAgeHumanity, Power.GodPurge, center, 3.8f, 5.2f, 0f, true);
          }
        }
      }
      else if (TechnologyForm == 2)
      {
        if (action == AbilityAction.Primary)
        {
          // Places two nodes offset in opposite directions perpendicular to the aim around the
          // aimed point.
          AddTechnologyNode(TravelPoint(area, -Vector2.Perpendicular(aim), 2f));
          AddTechnologyNode(TravelPoint(area, Vector2.Perpendicular(aim), 2f));
          ArmTechnologyShield(.3f, 5f);
          Field(Ability.DarkAgeHumanity, Power.GodPurge, center, 5, 5, 0, true);
        }
        if (action == AbilityAction.Secondary) DeployTechnologyModules(center, aim, 8, false);
        if (action == AbilityAction.Special) Field(Ability.DarkAgeHumanity, Power.GodGravity, area, 5.8f, 8, 25, true);
      }
      else
      {
        if (action == AbilityAction.Primary)
        {
          // The first press opens a 4 s recall window with a time field. A second press inside
          // that window, which TechnologyRemaining leaves free, recalls every live tracked round
          // and closes the window.
          if (technologyRecallUntil > Now)
          {
            foreach (TechRound round in trackedTechnologyRounds)
            {
              if (round)
                round.Recall();
            }
            technologyRecallUntil = 0f;
          }
          else
          {
            technologyRecallUntil = Now + 4f;
            Field(Ability.DarkAgeHumanity, Power.GodTime, center, 4, 8, 0, true);
          }
        }
        if (action == AbilityAction.Secondary) DeployTechnologyModules(center, aim, 8.5f, true);
        if (action == AbilityAction.Special) Field(Ability.DarkAgeHumanity, Power.GodPurge, area, 4, 7, 0, true);
      }
      // Follow-up presses also reach this line, so each one restarts the cooldown for its action.
      technologyReady[(int)action] = Now + PowerProfiles.Cooldown(technologyCooldowns[TechnologyForm - 1][(int)action]);
      if (action != AbilityAction.Ultimate) GainCompute(.08f);
    }

    private int TechnologyProtocolVisual => TechnologyForm == 1 ? 40 : TechnologyForm == 2 ? 41 : 42;
    /// <summary>
    /// Never shrinks live armor: it keeps whichever is larger, the remaining armor or the new
    /// fraction, and restarts the duration. Example: Max 200 with 20 armor left and fraction 0.28
    /// gives 56.
    /// </summary>
    private void ArmTechnologyShield(float fraction, float duration)
    {
      technologyArmor = Mathf.Max(TechnologyArmorFraction * Max, Max * fraction);
      technologyArmorUntil = Now + duration;
    }

    /// <summary>
    /// Bonus jumps count only while the beacon window lasts.
    /// </summary>
    internal int TechRepeatCount => technologyBeaconUntil <= Now ? 0 : technologyJumps;
    internal float TechRepeatTime => TechRepeatCount > 0 ? technologyBeaconUntil - Now : 0f;
    private float TechJumpRange => TechnologyForm == 1 ? 56f : 68f;
    /// <summary>
    /// A first jump grants bonus jumps (1 in form 1, 0 in form 2, 2 in form 3) inside a 4.4 s
    /// window. Follow-ups spend one jump without extending the window. Forms 2 and 3 leave a node
    /// at the departure point. Form 3 also turns tracked rounds toward the aim. A failed landing
    /// changes no counters.
    /// </summary>
    private bool TechnologyJump(Vector2 from, Vector2 aim)
    {
      if (!BlinkToCursor(Ability.DarkAgeHumanity, TechJumpRange, out Vector2 to)) return false;
      if (TechRepeatCount > 0)
        --technologyJumps;
      else
      {
        technologyJumps = TechnologyForm == 1 ? 1 : TechnologyForm == 3 ? 2 : 0;
        technologyBeaconUntil = Now + 4.4f;
      }
      if (TechnologyForm != 1) AddTechnologyNode(from);
      if (TechnologyForm == 3)
      {
        foreach (TechRound round in trackedTechnologyRounds)
        {
          if (round)
            round.Reorient(aim);
        }
      }
      HeroVisuals.Emit(Ability.DarkAgeHumanity, to, to + Vector2.up * 1.2f, 41, 0.46f);
      return true;
    }

    /// <summary>
    /// Replaces any earlier set with three platforms 2.8 units out, at -75°, 0° and +75° around the
    /// aim. The first shot fires on the next tick because the shot time is set to Now.
    /// </summary>
    private void DeployTechnologyModules(Vector2 origin, Vector2 aim, float duration, bool forge)
    {
      technologyPlatforms.Clear();
      for (int slot = -1; slot <= 1; slot++)
        technologyPlatforms.Add(ForwardPoint(origin, Quaternion.Euler(0f, 0f, slot * 75f) * aim, 2.8f));
      technologyForge = forge;
      technologyModulesUntil = Now + duration;
      technologyShotAt = Now;
    }

    private void TechnologyVolley(Vector2 origin, Vector2 aim, int count, float damage)
    {
      // Spreads shots 9° apart, centred on the aim: a count of 3 gives -9°, 0°, 9°, and 4 gives
      // ±4.5°, ±13.5°. The flag is true on even indexes.
      for (int i = 0; i < count; i++)
        HeroMissile.LaunchFragment(Player, Ability.DarkAgeHumanity, origin, Quaternion.Euler(0f, 0f, (i - (count - 1) * .5f) * 9f) * aim, null, damage, i % 2 == 0);
    }

    /// <summary>
    /// The swarm leaves from the caster outbound and lasts 4.5 s.
    /// </summary>
    private void StartNanites(Vector2 origin)
    {
      technologySwarmPosition = origin;
      technologySwarmUntil = Now + 4.5f;
      technologySwarmAt = Now;
      technologySwarmReturning = false;
    }

    /// <summary>
    /// Sorting on the bool in descending order puts players with an unexpired mark first; ties go
    /// to the nearest. Returns null when Combat.Nearby yields nobody.
    /// </summary>
    private Player TechnologyTarget(Vector2 origin, float distance)
    {
      return Combat.Nearby(Player, origin, distance)
        .OrderByDescending(candidate => technologyMarks.TryGetValue(candidate, out float until) && until > Now)
        .ThenBy(candidate => ((Vector2)candidate.transform.position - origin).sqrMagnitude)
        .FirstOrDefault();
    }

    /// <summary>
    /// Runs only while this hero is selected. Evolution time accrues only while input is accepted
    /// and stops at the form's threshold. Repair runs every 0.5 s: 2.2% of Max in form 1, otherwise
    /// 2.4% plus 1.8% × compute, so up to 4.2%.
    /// </summary>
    private void TickTechnology()
    {
      if (Selected != Ability.DarkAgeHumanity) return;
      if (TechnologyForm < 3 && AbilityControls.AcceptsInput(false))
        technologyElapsed = Mathf.Min(TechnologyForm == 1 ? 30f : 60f, technologyElapsed + Time.deltaTime);
      if (Now >= technologyRepairAt)
      {
        technologyRepairAt = Now + .5f;
        float ratio = TechnologyForm == 1 ? .022f : .024f + .018f * compute;
        Heal(Max * ratio);
      }
      Vector2 here = transform.position;
      TickTechnologyModules(here);
      TickTechnologySwarm(here);
      TickTechnologyNodes();
      TickTechnologyProtocol(here);
    }

    /// <summary>
    /// Fires every 0.57 s in form 1 and 0.68 s otherwise. In form 1 or forge mode the stored
    /// platform points are ignored, and platforms orbit the caster 120° apart at radii 2.65, 3.0
    /// and 3.35. Only the number of stored platforms is used then.
    /// </summary>
    private void TickTechnologyModules(Vector2 here)
    {
      if (technologyModulesUntil <= Now || technologyShotAt > Now) return;
      technologyShotAt = Now + (TechnologyForm == 1 ? .57f : .68f);
      for (int i = 0; i < technologyPlatforms.Count; i++)
      {
        Vector2 platform = technologyPlatforms[i];
        if (TechnologyForm == 1 || technologyForge)
        {
          float angle = Now * (technologyForge ? 2f : .8f) + i * Mathf.PI * 2f / 3f;
          platform = ForwardPoint(here, new Vector2(Mathf.Cos(angle), Mathf.Sin(angle)), 2.65f + i * .35f);
        }

        Player target = TechnologyTarget(platform, 24f);
        Vector2 direction = Aim;
        // Outside form 1, shots lead the target by 0.14 s of its motion; otherwise they fire along
        // the aim.
        if (target && TechnologyForm != 1)
          direction = ((Vector2)target.transform.position + PlayerMotion(target.data.playerVel) * .14f - platform).normalized;
        // Spreads the outer platforms by ±11° in form 1 and ±4° otherwise. Damage is 21 in form 1
        // and 27 in form 3; only the third platform sets the flag.
        direction = Quaternion.Euler(0f, 0f, (i - 1) * (TechnologyForm == 1 ? 11f : 4f)) * direction;
        HeroMissile.LaunchFragment(Player, Ability.DarkAgeHumanity, platform, direction, null, 18f + TechnologyForm * 3f, i == 2);
        HeroVisuals.Emit(Ability.DarkAgeHumanity, platform, platform + direction * 1.3f, 28, .52f);
      }
    }

    private void TickTechnologySwarm(Vector2 here)
    {
      if (technologySwarmUntil <= Now)
        return;
      Player prey = TechnologyTarget(technologySwarmPosition, 14f);
      // Once set, returning stays set until StartNanites; it is set in the last 1.7 s or when no
      // prey is found, which also keeps prey non-null on the next line.
      if (Now >= technologySwarmUntil - 1.7f || !prey)
        technologySwarmReturning = true;
      Vector2 goal = technologySwarmReturning ? here : (Vector2)prey.transform.position;
      Vector2 next = Vector2.MoveTowards(technologySwarmPosition, goal, Time.deltaTime * 15f);
      // A wall between the current and next positions holds the swarm in place for that frame
      // instead of letting it pass through.
      if (!Combat.FindWall(technologySwarmPosition, next).collider)
        technologySwarmPosition = next;
      if (technologySwarmAt > Now)
        return;
      technologySwarmAt = Now + .24f;
      HeroVisuals.Emit(Ability.DarkAgeHumanity, technologySwarmPosition, technologySwarmPosition + Vector2.up * .8f, 28, .25f);
      // Contact is checked every 0.24 s. Reaching within 1.1 units of the caster while returning
      // heals 19% of Max, grants compute and ends the swarm; coming within 2 units of the prey
      // applies a 2.4 s breach and 9 bonus damage.
      if (technologySwarmReturning && Vector2.Distance(here, technologySwarmPosition) < 1.1f)
      {
        Heal(Max * .19f);
        GainCompute(.05f);
        technologySwarmUntil = 0f;
      }
      else if (!technologySwarmReturning && Vector2.Distance(goal, technologySwarmPosition) < 2f)
      {
        BattleSystems.Inflict(Player, prey, Ability.DarkAgeHumanity, Affliction.StructuralBreach, 2.4f, 0f);
        Combat.Bonus(Player, prey, 9f, Ability.DarkAgeHumanity, 0f, false, true);
      }
    }

    /// <summary>
    /// Tracks the node locally and sends the same position and the current form to other clients.
    /// </summary>
    private void AddTechnologyNode(Vector2 at)
    {
      TrackTechnologyNode(at);
      HeroVisuals.Emit(Ability.DarkAgeHumanity, at, at + Vector2.up * 1.15f, 28, 1.1f);
      if (Plugin.Online)
        NetworkingManager.RPC_Others(typeof(CombatState), nameof(SyncTechnologyNode), Plugin.Point, Player.data.view.ViewID, TechnologyForm, at);
    }

    private void TrackTechnologyNode(Vector2 at)
    {
      // At most four nodes are kept, the oldest dropped first. Every addition extends the lifetime
      // of the whole set to 5.5 s.
      if (technologyNodes.Count == 4) technologyNodes.RemoveAt(0);
      technologyNodes.Add(at);
      activeTechnologyNodes.Add(this);
      technologyNodesUntil = Now + 5.5f;
    }

    [UnboundRPC]
    private static void SyncTechnologyNode(int point, int view, int form, Vector2 at)
    {
      // Rejects other points, forms outside 2–3 and positions beyond ±42 by ±24; the negated
      // comparisons also reject NaN coordinates.
      if (!Combat.Active || point != Plugin.Point || form < 2 || form > 3 || !(Mathf.Abs(at.x) <= 42f) || !(Mathf.Abs(at.y) <= 24f))
        return;
      Player player = Combat.Find(view);
      if (!Combat.Alive(player) || Combat.Owns(player))
        return;
      CombatState state = Combat.Attach(player);
      // A state still on another point is reset first. A node is dropped if the receiver's hero or
      // form disagrees with the sender's.
      if (state.point != point) state.ResetState(true, false);
      if (state.ActiveHero == Ability.DarkAgeHumanity && state.TechnologyForm == form)
        state.TrackTechnologyNode(at);
    }

    /// <summary>
    /// For each registered hero that is alive, active and hostile to the shooter, the first node
    /// between 0.2 and 4.4 units away with a clear line adds 35 units/s of acceleration, scaled by
    /// fixedDeltaTime, toward it. Speed is capped at 100. The method returns after one deflection
    /// per call. Expiry is compared with Time.time.
    /// </summary>
    internal static void DeflectTechnologyNode(Player shooter, Vector2 position, MoveTransform shot)
    {
      foreach (CombatState state in activeTechnologyNodes)
      {
        if (!state || !Combat.Alive(state.Player) || state.ActiveHero != Ability.DarkAgeHumanity
          || state.technologyNodesUntil <= Time.time || !Combat.Enemy(shooter, state.Player))
          continue;
        foreach (Vector2 node in state.technologyNodes)
        {
          Vector2 delta = node - position;
          if (delta.sqrMagnitude < .04f || delta.sqrMagnitude > 4.4f * 4.4f
            || Combat.FindWall(position, node).collider) continue;
          shot.velocity = Vector2.ClampMagnitude((Vector2)shot.velocity + delta.normalized * (35f * Time.fixedDeltaTime), 100f);
          return;
        }
      }
    }

    private void TickTechnologyNodes()
    {
      // Expired nodes are cleared and the instance unregisters, so DeflectTechnologyNode stops
      // using them.
      if (technologyNodesUntil <= Now)
      {
        technologyNodes.Clear();
        activeTechnologyNodes.Remove(this);
        return;
      }
      // Pulses every 0.48 s. Each node pulls up to four players from Combat.Nearby, and the check
      // runs before the new instability is applied, so the stronger pull of 13 starts from the
      // next pulse.
      if (technologyNodeAt > Now) return;
      technologyNodeAt = Now + .48f;
      foreach (Vector2 node in technologyNodes)
      {
        foreach (Player victim in Combat.Nearby(Player, node, 4.9f).Take(4))
        {
          CombatState state = victim.GetComponent<CombatState>();
          bool unstable = state is object && state.Afflicted(Affliction.GravityInstability);
          Combat.Pull(Player, victim, node, unstable ? 13f : 8f);
          BattleSystems.Inflict(Player, victim, Ability.DarkAgeHumanity, Affliction.GravityInstability, .7f, 0f);
        }
      }
      // Consecutive nodes are joined by beams unless they are under 0.2 units apart or a wall lies
      // between them.
      for (int i = 1; i < technologyNodes.Count; i++)
      {
        Vector2 from = technologyNodes[i - 1], delta = technologyNodes[i] - from;
        if (delta.sqrMagnitude < .04f || Combat.FindWall(from, technologyNodes[i]).collider) continue;
        Beam(Ability.DarkAgeHumanity, from, delta.normalized, delta.magnitude, 1.05f, 17f, 0f, Affliction.GravityInstability, .72f, 0f, 0);
        HeroVisuals.Emit(Ability.DarkAgeHumanity, from, technologyNodes[i], 28, .44f);
      }
    }
  }
}
