using System;
using System.IO;
using BepInEx.Bootstrap;
using Photon.Pun;
using PleaseTheMoon;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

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
        MonoBehaviour.Destroy(MonoBehaviour.Create<PleaseTheMoonPlugin>());
        Assert.Equal(0, PleaseTheMoonPlugin.SpawnChance.Value);
        SemiFunc.halloween = true;
        Assert.False(LoadScene("Lobby", isLevel: false));
        Assert.True(SemiFunc.GameEventIsHalloween());
    }
}
