/*
 * Tests the rules the jobs rest on: clamping of settings, the language switch, the draft bit mask,
 * god-card limits, ability captions, freezing the power profile for a match, scoring the last
 * death, delayed stuns and delayed stasis. Settings stay shared between tests, so each one that
 * changes a setting puts it back at the end.
 */
using System.Linq;
using CyroTix;
using UnboundLib.GameModes;
using UnityEngine;
using Xunit;

/// <summary>The rules, branches and error paths that the jobs rest on.</summary>
public class RuleTests
{
    [Fact]
    public void Settings_AreClampedAndLanguageIsRussianUnlessExactlyEn()
    {
        // Settings out of range are clamped: 0 heroes becomes 1 and ally difficulty 5 becomes 2.
        Game.Run("set LocalRules SelectableHeroes 0", "set LocalRules AllyDifficulty 5");
        Assert.Equal(1, Plugin.HeroLimit);
        Assert.Equal(2, Plugin.AllyDifficulty);
        Plugin.HudScale = 2f;
        // A HUD scale of 2 is clamped to 1.15.
        Assert.Equal(1.15f, Plugin.HudScale, 3);
        Game.Run("set Localization Language EN");
        // Only the exact lowercase "en" switches to English; "EN" keeps Russian.
        Assert.True(Plugin.Russian);
        Game.Run("set Localization Language en");
        Assert.False(Plugin.Russian);
        Assert.Equal("Persistent stats.", HeroRules.Describe(Ability.Bolter));
        // Puts the language, hero limit, difficulty and HUD scale back for the other tests.
        Game.Run("set Localization Language ru", "set LocalRules SelectableHeroes 63", "set LocalRules AllyDifficulty 1");
        Plugin.HudScale = 1f;
    }

    [Fact]
    public void DraftMask_ShiftsFactionsPastTheNamedBit_AndNamedCardsNeedIt()
    {
        // Faction 12 gets 1 << 12 = 4096, but faction 13 gets 1 << 14 = 16384, because bit 13
        // (8192) is kept for named cards.
        Assert.Equal(4096, DivineDraft.FactionBit(12));
        Assert.Equal(16384, DivineDraft.FactionBit(13));
        for (int i = 2; i <= 14; i++) Game.Run($"set LocalDraft Faction{i:00} false");
        // With Faction02 to Faction14 off, only bit 0 (Faction01) and the named bit 8192 are left,
        // giving 8193.
        Assert.Equal(8192 | 1, Plugin.LocalDraftMask);
        // The last element of the rule array is the draft mask; here it holds only bit 0.
        var rules = new[] { 1, 0, 1, 100, 1, 5000, 0, 0, 0, 0, 0, 0, 0, 1 };
        // Yarrick is refused until the named bit 8192 is added to the mask.
        Assert.False(DivineDraft.IsOffered(Ability.Yarrick, 0, rules));
        rules[13] |= 8192;
        Assert.True(DivineDraft.IsOffered(Ability.Yarrick, 0, rules));
        Assert.False(DivineDraft.IsOffered(Ability.Trazyn, 0, rules));
        for (int i = 2; i <= 14; i++) Game.Run($"set LocalDraft Faction{i:00} true");
        // With every faction and the named bit on, the mask has bits 0 to 14 set, giving 32767.
        Assert.Equal(32767, Plugin.LocalDraftMask);
    }

    [Fact]
    public void GodCards_FollowTheDivineSwitchAndThePerPlayerCap()
    {
        // Index 0 is the divine switch, and the mask 32767 allows every faction and named card.
        var rules = new[] { 1, 0, 1, 100, 1, 5000, 0, 0, 0, 0, 0, 0, 0, 32767 };
        Assert.True(DivineDraft.IsOffered(Ability.HorusAscended, 0, rules));
        // Passing 1 as the second argument refuses HorusAscended, yet DarkKing is still offered.
        Assert.False(DivineDraft.IsOffered(Ability.HorusAscended, 1, rules));
        Assert.True(DivineDraft.IsOffered(Ability.DarkKing, 1, rules));
        rules[0] = 0;
        // With the divine switch at 0, DarkKing is refused even at 0.
        Assert.False(DivineDraft.IsOffered(Ability.DarkKing, 0, rules));
    }

    [Fact]
    public void AvailabilityCaption_ShowsRepeatsReadinessOrReasonWithWait()
    {
        Assert.Equal("Готово", new AbilityAvailability().Caption);
        // The comma is replaced so the test passes in cultures that write 1,5.
        Assert.Equal("×2 · 1.5 с", new AbilityAvailability(repeats: 2, repeatWindow: 1.5f).Caption.Replace(',', '.'));
        Assert.Equal("Откат 2 с", new AbilityAvailability("Откат", 2f).Caption);
        Assert.Equal("Стазис", new AbilityAvailability("Стазис").Caption);
    }

    [Fact]
    public void PowerProfile_IsFrozenForTheMatch_AndReleasedAtGameEnd()
    {
        Game.Fresh();
        Game.Run("start", "set Power Preset 1");
        // A preset changed during a match has no effect: 10 s stays 10 s until the game ends.
        Assert.Equal(10f, PowerProfiles.Cooldown(10f), 3);
        Game.Run("end");
        Assert.Equal(7.3f, PowerProfiles.Cooldown(10f), 3);
        Game.Run("set Power Preset 0");
    }

    [Fact]
    public void LastDeath_WinsThePointForTheSurvivor_OrForTheLastKilledWhenNobodyStands()
    {
        var players = Game.Fresh();
        var handler = GameModeManager.CurrentHandler;
        // Points and rounds are added together so the check still holds if a point rolls over into
        // a round.
        int before = handler.GetTeamScore(0).points + handler.GetTeamScore(0).rounds;
        players[1].data.healthHandler.RPCA_Die(Vector2.down);
        Assert.Equal(before + 1, handler.GetTeamScore(0).points + handler.GetTeamScore(0).rounds);
        players = Game.Fresh();
        int team1 = handler.GetTeamScore(1).points + handler.GetTeamScore(1).rounds;
        // Player 0 is already dead when player 1 dies, so nobody is left standing and the point
        // goes to team 1.
        players[0].data.dead = true;
        players[1].data.healthHandler.RPCA_Die(Vector2.down);
        Assert.Equal(team1 + 1, handler.GetTeamScore(1).points + handler.GetTeamScore(1).rounds);
    }

    [Fact]
    public void DelayedStun_FindsTheNearestLivingEnemy_AndDropsAStunWithoutOne()
    {
        var players = Game.Fresh();
        var holder = new GameObject("stun"); holder.transform.SetParent(players[0].transform, false);
        var stun = holder.AddComponent<StunPlayer>();
        stun.Go();
        Assert.True(players[1].data.stunHandler.IsStunned());
        players = Game.Fresh();
        holder = new GameObject("stun"); holder.transform.SetParent(players[0].transform, false);
        // The only enemy is dead, so no one is stunned, the stun's owner included.
        players[1].data.dead = true;
        holder.AddComponent<StunPlayer>().Go();
        Assert.False(players[1].data.stunHandler.IsStunned());
        Assert.False(players[0].data.stunHandler.IsStunned());
    }

    [Fact]
    public void TrazynsStasis_FreezesOnlyAfterItsDelay()
    {
        var players = Game.Fresh();
        Game.Run("start", "frames 30");
        Combat.ApplyStasis(players[0], players[1], Ability.Trazyn, 1f, 0.5f);
        var state = players[1].GetComponent<CombatState>();
        Assert.False(state.Frozen);
        // Frozen is false right after the call and true 20 frames later.
        Game.Run("frames 20");
        Assert.True(state.Frozen);
        Game.Run("frames 30");
        Assert.False(state.Frozen);
    }
}
