using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>Loads the plug-in once through the host, as the program runs it, and runs typed commands.</summary>
static class Game
{
    static readonly List<string> output = new List<string>();
    public static readonly List<string> LoadLog;

    static Game()
    {
        var config = Path.Combine(Path.GetTempPath(), "cyrotix-tests-" + Guid.NewGuid().ToString("N"));
        Environment.SetEnvironmentVariable("BEPINEX_CONFIG_PATH", config);
        HostGame.Print = output.Add;
        HostGame.Load();
        LoadLog = output.ToList();
    }

    public static List<string> Run(params string[] lines)
    {
        output.Clear();
        foreach (var line in lines) HostGame.Execute(line);
        return output.ToList();
    }

    /// <summary>Ends any running game, removes every player and adds two fresh ones.</summary>
    public static Player[] Fresh()
    {
        if (CyroTix.Plugin.InBattle) Run("end");
        foreach (var player in PlayerManager.instance.players.ToArray()) UnityEngine.Object.Destroy(player.gameObject);
        PlayerManager.instance.players.Clear();
        Run("players 2", "frames 1");
        return PlayerManager.instance.players.ToArray();
    }
}
