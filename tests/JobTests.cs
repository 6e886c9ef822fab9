/*
 * Drives the plug-in through the shared host in `Game`, one test per job: loading, card picks, a
 * battle, a summoned ally, the admin terminal, the screens, the mod options menu, draft filtering
 * and host-to-client sync. Every test works on the same loaded plug-in and config, so tests that
 * change a setting put it back before they return.
 */
using System.Linq;
using CyroTix;
using HarmonyLib;
using Photon.Pun;
using UnboundLib.GameModes;
using Xunit;

/// <summary>One test a job, each through the host as the program runs it.</summary>
public class JobTests
{
    [Fact]
    public void Loading_BindsConfigRegistersCardsPatchesAndHooks()
    {
        // Loading has to report all 88 cards registered, and the Epic rarity must rank above Rare.
        Assert.Contains(Game.LoadLog, line => line.Contains("Card 88/88"));
        Assert.True((int)Plugin.Epic > (int)CardInfo.Rarity.Rare);
        Assert.Contains(Plugin.Id, Harmony.GetPatchInfo(AccessTools.Method(typeof(HealthHandler), "DoDamage")).Owners);
        Assert.Equal(1, GameModeManager.HookCount(GameModeHooks.HookBattleStart));
        Assert.Contains("[LocalDraft]", System.IO.File.ReadAllText(HostGame.Plugin.Config.ConfigFilePath));
    }

    [Fact]
    public void PickingCards_ChangesThePlayersStats_AndUnknownNamesAreRefused()
    {
        var players = Game.Fresh();
        Game.Run("pick 0 Yarrick", "pick 0 Heavy Bolter");
        var data = players[0].data;
        Assert.Equal(110f, data.maxHealth, 3);
        // Expected damage is the product of two multipliers, 1.08 × 1.12 ≈ 1.2096.
        Assert.Equal(1.08f * 1.12f, data.weaponHandler.gun.damage, 3);
        // Expected attack speed is 0.3 / 0.96 = 0.3125.
        Assert.Equal(0.3f / 0.96f, data.weaponHandler.gun.attackSpeed, 3);
        Assert.NotNull(players[0].GetComponent<CombatState>());
        Assert.Contains("No card named Nobody", Game.Run("pick 0 Nobody"));
    }

    [Fact]
    public void Battle_RunsHooksShotsAndBlocks()
    {
        var players = Game.Fresh();
        Game.Run("start");
        Assert.True(Plugin.InBattle);
        // The 60 frames give the shot time to reach player 1 before health is read.
        Game.Run("aim 0 1 0.1", "shoot 0", "frames 60");
        float afterHit = players[1].data.health;
        Assert.True(afterHit < 100f);
        // The second shot is blocked, so player 1's health must still equal the value recorded
        // after the first hit.
        Game.Run("frames 30", "shoot 0", "frames 12", "block 1", "frames 40");
        Assert.Equal(afterHit, players[1].data.health);
        Game.Run("end");
        Assert.False(Plugin.InBattle);
    }

    [Fact]
    public void AbilityKey_SummonsAnAllyThatPointEndRemoves()
    {
        var players = Game.Fresh();
        Game.Run("start", "pick 0 Yarrick", "frames 5", "press Q", "frames 30");
        // Counts only live players: the two from `Fresh` plus the ally summoned by Q.
        Assert.Equal(3, PlayerManager.instance.players.Count(p => p));
        Assert.Contains(Game.Run("gui"), line => line.Contains("Компаньоны 1/4"));
        Game.Run("press E", "frames 5");
        // After E, the Yarrick ultimate must report no time remaining.
        Assert.Equal(0f, players[0].GetComponent<CombatState>().ActionRemaining(Ability.Yarrick, AbilityAction.Ultimate));
        Game.Run("end", "frames 5");
        // The ally may linger as an object, so only players still flagged as playing are counted.
        Assert.Equal(2, PlayerManager.instance.players.Count(p => p && p.data.isPlaying));
    }

    [Fact]
    public void AdminTerminal_OpensOnItsShortcut_AndGivesTheClickedCard()
    {
        var players = Game.Fresh();
        var drawn = Game.Run("start", "press LeftControl+LeftShift+F10", "gui");
        Assert.Contains("[label] ✠  ТЕРМИНАЛ ИНКВИЗИЦИИ", drawn);
        Assert.Contains("[button] Yarrick", drawn);
        // Selecting the card and then pressing the give button hands the card to player 0.
        Game.Run("click Yarrick", "click Выдать", "frames 2");
        Assert.Contains(players[0].data.currentCards, card => card.cardName == "Yarrick");
        Game.Run("press LeftControl+LeftShift+F10");
        Assert.DoesNotContain("[label] ✠  ТЕРМИНАЛ ИНКВИЗИЦИИ", Game.Run("gui"));
        Game.Run("end");
    }

    [Fact]
    public void Screens_CodexOpensOnItsKey_RivalryIsAnnouncedAtBattleStart_AndTheHudFollowsItsSetting()
    {
        Game.Fresh();
        Assert.Contains("[button] Codex Imperialis · F10", Game.Run("gui"));
        // Opening the codex has to draw more than three GUI lines.
        Assert.True(Game.Run("press F10", "gui").Count > 3);
        Game.Run("press Escape", "pick 0 Yarrick", "pick 1 Ghazghkull", "start");
        Assert.Contains(Game.Run("gui"), line => line.Contains("Голгофа помнит"));
        Assert.Contains("[label] Защитники Империума", Game.Run("frames 5", "gui"));
        // Turning the CharacterHUD setting off hides the HUD label on the very next draw.
        Assert.DoesNotContain("[label] Защитники Империума", Game.Run("set Visuals CharacterHUD false", "gui"));
        Game.Run("set Visuals CharacterHUD true", "end");
    }

    [Fact]
    public void ModOptions_MenuEditsItsConfigEntries_AndAPercentSwitchesThePresetToCustom()
    {
        // The config file must not have been changed before this, because the menu must still show
        // the default 35.
        Assert.Contains("  [field] Draft:CommonPercent = 35", Game.Run("menu"));
        Game.Run("option Draft:CommonPercent 40");
        var config = HostGame.Plugin.Config;
        Assert.Equal(40f, (float)config["Draft", "CommonPercent"].BoxedValue);
        Assert.Equal((int)DrawDistribution.Custom, (int)config["Draft", "Preset"].BoxedValue);
        // The input "lots" is refused, so the entry keeps its value of 1.
        Assert.Contains("Divine:MaxPerPlayer = 1", Game.Run("option Divine:MaxPerPlayer lots"));
        // Puts the percent and the preset back for the later tests.
        Game.Run("option Draft:CommonPercent 35", "set Draft Preset 0");
    }

    [Fact]
    public void DraftSettings_ChangeWhichCardsAreOffered()
    {
        var players = Game.Fresh();
        Game.Run("set LocalDraft NamedCards false");
        // The `00` format gives Faction01 to Faction14, and only Faction01 stays on.
        for (int i = 1; i <= 14; i++) Game.Run($"set LocalDraft Faction{i:00} {(i == 1 ? "true" : "false")}");
        var offered = CardChoice.instance.Offer(players[0], 5);
        Assert.NotEmpty(offered);
        // With only Faction01 on, every offered card has to belong to faction 0.
        Assert.All(offered, card => Assert.Equal(0, Cards.Specs[(int)card.GetComponent<GrimdarkCard>().Ability].Faction));
        Assert.All(offered, card => Assert.False(Cards.Specs[(int)card.GetComponent<GrimdarkCard>().Ability].Named));
        for (int i = 1; i <= 14; i++) Game.Run($"set LocalDraft Faction{i:00} true");
        Game.Run("set LocalDraft NamedCards true");
    }

    [Fact]
    public void PowerProfileAndCrusadeSettings_SetByTheHost_ReachTheOtherClients()
    {
        // Leaving offline mode lets the host's settings be shared with other clients; the 70
        // frames give that sharing time to take effect.
        PhotonNetwork.OfflineMode = false;
        try
        {
            Game.Run("set Power Preset 1", "set GreatCrusade Systems 2", "frames 70");
            // Preset 1 scales a 10 s cooldown to 7.3 s.
            Assert.Equal(7.3f, PowerProfiles.Cooldown(10f), 3);
            Assert.True(CrusadeSettings.Has(CrusadeFeature.Bonds));
            var room = PhotonNetwork.CurrentRoom;
            // Once master client 2 owns the room, this client is no longer the host, so the
            // changes below must not apply and the old values stay.
            room.MasterClientId = 2;
            Game.Run("set Power Preset 0", "set GreatCrusade Systems 0", "frames 70");
            Assert.Equal(7.3f, PowerProfiles.Cooldown(10f), 3);
            Assert.True(CrusadeSettings.Has(CrusadeFeature.Bonds));
            room.MasterClientId = 1;
        }
        finally { PhotonNetwork.OfflineMode = true; Game.Run("set Power Preset 0", "set GreatCrusade Systems 0", "frames 70"); }
    }
}
