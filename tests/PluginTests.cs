/*
 * Tests drive the plugin through the stubs, starting each case from a clean state: no config
 * folder, an empty room cache, no repoconfig entry, singleplayer master and no Halloween flag.
 * Then a fresh plugin is created, and its constructor writes the default config file. LoadScene
 * works the same way the host does: it sets runIsLevel, loads the scene and then starts a new
 * ExtractionPoint to read whether the Halloween parts are shown. SetConfig edits the file on disk,
 * so each edit reaches the plugin only when the file is reread on a later scene load.
 */
using System;
using System.IO;
using System.Threading;
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using Photon.Pun;
using PleaseTheMoon;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;
using static PleaseTheMoon.PleaseTheMoonPlugin.TrackedExecutionContext;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class PluginTests : IDisposable
{
    private const string ConfigPath = "BepInEx/config/Quaverix.PleaseTheMoon.cfg";
    private readonly PleaseTheMoonPlugin plugin;

    public PluginTests()
    {
        if (Directory.Exists("BepInEx"))
            Directory.Delete("BepInEx", true);
        PhotonNetwork.RoomCache.Clear();
        // With this GUID registered, the plugin stops rereading the file, as
        // RepoConfigLoaded_ConfigFileIsNotReread shows, so each case starts without it.
        Chainloader.PluginInfos.Remove("modauthor.repoconfig");
        SemiFunc.masterClientOrSingleplayer = true;
        SemiFunc.multiplayer = SemiFunc.halloween = PleaseTheMoonPlugin.canSpawn = false;
        plugin = MonoBehaviour.Create<PleaseTheMoonPlugin>();
    }

    public void Dispose() => MonoBehaviour.Destroy(plugin);

    private static bool LoadScene(string name = "Level", bool isLevel = true)
    {
        SemiFunc.runIsLevel = isLevel;
        SceneManager.LoadScene(name);
        var extractionPoint = new ExtractionPoint();
        extractionPoint.Start();
        return extractionPoint.halloweenPartsShown;
    }

    /// <summary>
    /// Matching on "key =" keeps "Spawn Chance" from touching other keys; the file must already
    /// exist, which the constructor guarantees.
    /// </summary>
    private static void SetConfig(string key, string value) =>
        File.WriteAllLines(ConfigPath, Array.ConvertAll(File.ReadAllLines(ConfigPath),
            line => line.StartsWith(key + " =") ? $"{key} = {value}" : line));

    [Fact]
    public void Load_WritesDefaultsAndAnswersHalloweenOnlyInsideTrackedTypes()
    {
        string config = File.ReadAllText(ConfigPath);
        Assert.Contains("Enable Extraction Pillars = true", config);
        Assert.Contains("Enable Random Spawn = false", config);
        Assert.Contains("Spawn Chance = 50", config);
        SetConfig("Spawn Chance", "0");
        // A second plugin reads the edited file when it loads, and the static SpawnChance then
        // holds 0.
        MonoBehaviour.Destroy(MonoBehaviour.Create<PleaseTheMoonPlugin>());
        Assert.Equal(0, PleaseTheMoonPlugin.SpawnChance.Value);
        SemiFunc.halloween = true;
        // Lobby is not a level, so the pillars stay hidden even with Halloween on, while outside
        // the extraction the real flag true comes through.
        Assert.False(LoadScene("Lobby", isLevel: false));
        Assert.True(SemiFunc.GameEventIsHalloween());
        var harmony = new Harmony("throw");
        // The throwing prefix surfaces from Start, which proves Start reaches
        // GameEventIsHalloween; UnpatchAll("throw") then removes only that owner's patch.
        harmony.Patch(typeof(SemiFunc).GetMethod("GameEventIsHalloween"), new HarmonyMethod(Throw));
        Assert.Throws<Exception>(new ExtractionPoint().Start);
        harmony.UnpatchAll("throw");
        Assert.True(SemiFunc.GameEventIsHalloween());
    }

    private static void Throw() => throw new Exception();

    [Fact]
    public void Level_RereadsTheConfigFile_SingleplayerSendsNothing()
    {
        // With the defaults (pillars on, random spawn off) a singleplayer level always shows them.
        Assert.True(LoadScene());
        SetConfig("Enable Extraction Pillars", "false");
        Assert.False(LoadScene());
        // Singleplayer raises no cached event.
        Assert.Empty(PhotonNetwork.RoomCache);
    }

    [Fact]
    public void Host_RollsAgainstTheChance_CachesOnlyTheLatestResult()
    {
        // multiplayer together with the master flag set by the constructor makes this a host.
        SemiFunc.multiplayer = true;
        SetConfig("Enable Random Spawn", "true");
        // Chances of 0 and 100 make the roll certain despite Random.Range.
        SetConfig("Spawn Chance", "0");
        Assert.False(LoadScene());
        SetConfig("Spawn Chance", "100");
        Assert.True(LoadScene());
        // After two rolls exactly one event is cached, and it carries the latest result, true,
        // under code 181.
        var cached = Assert.Single(PhotonNetwork.RoomCache);
        Assert.Equal(181, cached.Code);
        Assert.Equal(new object[] { true }, cached.CustomData);
    }

    [Fact]
    public void ReloadSceneNonLevelAndNonMaster_DoNotRoll()
    {
        // A level named Reload does not roll, and neither does a non-level or a non-master.
        Assert.False(LoadScene("Reload"));
        Assert.False(LoadScene("Lobby", isLevel: false));
        SemiFunc.masterClientOrSingleplayer = false;
        Assert.False(LoadScene());
    }

    [Fact]
    public void RepoConfigLoaded_ConfigFileIsNotReread()
    {
        Chainloader.PluginInfos["modauthor.repoconfig"] = new PluginInfo();
        SetConfig("Enable Extraction Pillars", "false");
        Assert.True(LoadScene());
    }

    [Fact]
    public void FailingReload_LogsTheErrorAndKeepsTheValue()
    {
        // "abc" cannot be converted to int, so the reload fails; Console is captured because the
        // stub logger writes there, and SpawnChance keeps 50.
        SetConfig("Spawn Chance", "abc");
        var console = Console.Out;
        var output = new StringWriter();
        Console.SetOut(output);
        LoadScene();
        Console.SetOut(console);
        Assert.Contains("Failed to reload config on scene load", output.ToString());
        Assert.Equal(50, PleaseTheMoonPlugin.SpawnChance.Value);
    }

    [Fact]
    public void Client_TakesOnlyEvent181WithABoolFirst()
    {
        SemiFunc.masterClientOrSingleplayer = false;
        PhotonNetwork.Receive(181, new object[] { true });
        Assert.True(LoadScene());
        // After false, every later message is malformed (wrong code, null, empty, a string); had
        // any counted as true, the final load would show the parts.
        PhotonNetwork.Receive(181, new object[] { false });
        PhotonNetwork.Receive(180, new object[] { true });
        PhotonNetwork.Receive(181, null);
        PhotonNetwork.Receive(181, new object[0]);
        PhotonNetwork.Receive(181, new object[] { "true" });
        Assert.False(LoadScene());
    }

    [Fact]
    public void TrackedContext_CountsNestingOnItsOwnThread()
    {
        // Two Enters and one Exit leave depth 1: active here but not on the new thread.
        Enter();
        Enter();
        Exit();
        bool activeOnOtherThread = true;
        var thread = new Thread(() => activeOnOtherThread = IsActive);
        thread.Start();
        thread.Join();
        Assert.False(activeOnOtherThread);
        Assert.True(IsActive);
        Exit();
        Assert.False(IsActive);
        // An extra Exit at depth 0 does not go negative, since one Enter afterwards makes it
        // active again.
        Exit();
        Enter();
        Assert.True(IsActive);
        Exit();
    }

    [Fact]
    public void Destroyed_IgnoresLevelsAndEvents()
    {
        MonoBehaviour.Destroy(plugin);
        LoadScene();
        // After destruction, a received true still leaves the next level hidden.
        PhotonNetwork.Receive(181, new object[] { true });
        Assert.False(LoadScene());
    }
}
