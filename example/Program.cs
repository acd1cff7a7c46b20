// The host's part: creates the plugin, loads scenes and hands it events from standard input.
using Photon.Pun;
using PleaseTheMoon;
using UnityEngine;
using UnityEngine.SceneManagement;

// Any argument but singleplayer marks the run as multiplayer, and only client clears the master
// flag, so an unknown mode acts as a host without the cache printout.
string mode = args.Length > 0 ? args[0] : "singleplayer";
SemiFunc.multiplayer = mode != "singleplayer";
SemiFunc.masterClientOrSingleplayer = mode != "client";
var plugin = MonoBehaviour.Create<PleaseTheMoonPlugin>();

for (string line; (line = System.Console.ReadLine()) != null;)
{
    string[] words = line.Split(' ');
    if (words.Length == 3 && words[0] == "event")
    {
        // A third word of true or false is sent as a bool and anything else as the raw string, so
        // "event 181 true" delivers { true }.
        object value = bool.TryParse(words[2], out bool flag) ? flag : words[2];
        PhotonNetwork.Receive(byte.Parse(words[1]), new[] { value });
        continue;
    }
    SemiFunc.runIsLevel = line != "Lobby" && line != "Shop";
    SceneManager.LoadScene(line);
    var extractionPoint = new ExtractionPoint();
    extractionPoint.Start();
    System.Console.WriteLine($"{line}: Halloween pillars {(extractionPoint.halloweenPartsShown ? "shown" : "hidden")}, " +
        $"Halloween outside the extraction: {SemiFunc.GameEventIsHalloween()}");
    if (mode == "host")
        foreach (var cached in PhotonNetwork.RoomCache)
            System.Console.WriteLine($"Cached event {cached.Code}: [{string.Join(", ", (object[])cached.CustomData)}]");
}
MonoBehaviour.Destroy(plugin);
