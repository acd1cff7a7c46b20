/*
 * Decides per level whether the Halloween extraction pillars appear, and makes the game's
 * Halloween check return that decision only while instance methods of selected game types are
 * running. Awake binds three config entries, applies the attribute patches plus a prefix/finalizer
 * pair on those types' declared methods, and subscribes to scene loads and Photon events. On each
 * level load the master client or single player reloads config and rolls the outcome into
 * canSpawn; in multiplayer it broadcasts that outcome, and other clients overwrite their canSpawn
 * from the received event.
 */
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using UnityEngine;
using UnityEngine.SceneManagement;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using ExitGames.Client.Photon;
using PleaseTheMoon.Patches;
using System;

namespace PleaseTheMoon
{
    [BepInPlugin("Quaverix.PleaseTheMoon", "Please The Moon", "1.0.0")]
    public class PleaseTheMoonPlugin : BaseUnityPlugin, IOnEventCallback
    {
        /// <summary>
        /// Counts how deeply instance calls into the patched types are nested; the Halloween
        /// postfix overrides its result only while IsActive is true.
        /// </summary>
        public static class TrackedExecutionContext
        {
            /// <summary>
            /// Each thread keeps its own depth, so a patched call on one thread does not switch on
            /// the override for another.
            /// </summary>
            [ThreadStatic]
            private static int _callDepth;

            public static bool IsActive => _callDepth > 0;

            public static void Enter()
            {
                _callDepth++;
            }

            public static void Exit()
            {
                // Clamped at zero, so an unmatched Exit cannot push the depth negative.
                if (_callDepth > 0) _callDepth--;
            }
        }

        /// <summary>
        /// Identifies spawn-sync messages; the sender and OnEvent both filter on it.
        /// </summary>
        private const byte SyncSpawnEventCode = 181;
        public static ConfigEntry<bool> EnableMod { get; private set; }
        public static ConfigEntry<bool> EnableRandomSpawn { get; private set; }
        public static ConfigEntry<int> SpawnChance { get; private set; }
        /// <summary>
        /// Stays false until a host roll or a received event sets it; this is what
        /// GameEventIsHalloween returns inside tracked code.
        /// </summary>
        public static bool canSpawn;
        private Harmony harmony;

        private void Awake()
        {
            EnableMod = Config.Bind("Spawn Settings", "Enable Extraction Pillars", true, "Enables the Halloween extraction pillars.");
            EnableRandomSpawn = Config.Bind("Spawn Settings", "Enable Random Spawn", false, "Enables the random spawn chance of the extraction pillars on each level.");
            SpawnChance = Config.Bind("Spawn Settings", "Spawn Chance", 50, new ConfigDescription("Percent chance of the extraction pillars spawning on each level.", new AcceptableValueRange<int>(0, 100)));

            Patch();

            Logger.LogInfo($"{Info.Metadata.GUID} v{Info.Metadata.Version} is loaded!");

            SceneManager.sceneLoaded += OnSceneLoaded;
            // Needed so OnEvent receives the host's spawn result.
            PhotonNetwork.AddCallbackTarget(this);
        }

        private void OnDestroy()
        {
            SceneManager.sceneLoaded -= OnSceneLoaded;
            PhotonNetwork.RemoveCallbackTarget(this);
        }

        private void Patch()
        {
            harmony = new Harmony(Info.Metadata.GUID);
            // Applies the attribute-based patches in this assembly, such as the Halloween postfix;
            // the per-type prefix/finalizer patches are added below.
            harmony.PatchAll();

            PatchAllMethodsOnType(typeof(ExtractionPoint));
            PatchAllMethodsOnType(typeof(ExtractionHalloweenAudio));
            PatchAllMethodsOnType(typeof(ExtractionHalloweenBeams));
            PatchAllMethodsOnType(typeof(ExtractionHalloweenContact));
            PatchAllMethodsOnType(typeof(ExtractionHalloweenPillars));
            PatchAllMethodsOnType(typeof(ExtractionHalloweenPumpkin));
            PatchAllMethodsOnType(typeof(ExtractionHalloweenReward));
            PatchAllMethodsOnType(typeof(ExtractionHalloweenTower));
            PatchAllMethodsOnType(typeof(ValuableObject));
            PatchAllMethodsOnType(typeof(PhysGrabObject));
        }

        private void OnSceneLoaded(Scene scene, LoadSceneMode mode)
        {
            // Clients never roll; they only take the value from the host's event.
            if (!SemiFunc.IsMasterClientOrSingleplayer())
                return;

            // The "Reload" scene is excluded, so it does not trigger a new roll.
            if (SemiFunc.RunIsLevel() && scene.name != "Reload")
            {
                SafeReloadConfig();
                canSpawn = DetermineSpawnOnLevel();
                SpawnPillarsRPC(SemiFunc.IsMultiplayer());
            }
        }

        private void SafeReloadConfig()
        {
            // With that plugin present, the reload is skipped and the values already in memory are
            // used.
            if (Chainloader.PluginInfos.ContainsKey("modauthor.repoconfig"))
            {
                Logger.LogDebug("Detected REPOConfig mod; skipping config reload.");
                return;
            }

            // Saving is turned off during the reload and restored in finally, even if Reload
            // throws.
            bool oldValue = Config.SaveOnConfigSet;
            try
            {
                Config.SaveOnConfigSet = false;
                Config.Reload();
                Logger.LogDebug("Config reloaded on scene load.");
            }
            catch (Exception ex)
            {
                Logger.LogError($"Failed to reload config on scene load: {ex}");
            }
            finally
            {
                Config.SaveOnConfigSet = oldValue;
            }
        }

        private bool DetermineSpawnOnLevel()
        {
            if (!EnableMod.Value)
                return false;

            if (EnableRandomSpawn.Value)
            {
                // The upper bound is exclusive, so roll is 1 to 100; with SpawnChance 50, rolls
                // 1–50 spawn, and 0 never spawns while 100 always does.
                int roll = UnityEngine.Random.Range(1, 101);
                bool shouldSpawn = roll <= SpawnChance.Value;
                if (shouldSpawn)
                    Logger.LogInfo("Spawning Halloween extraction pillars on map!");
                return shouldSpawn;
            }

            // With random spawn off, the pillars always appear whenever the mod is enabled.
            return true;
        }

        private void SpawnPillarsRPC(bool multiplayer)
        {
            if (!multiplayer)
                return;

            // Clear previous cached events and send our spawn result
            PhotonNetwork.RaiseEvent(
                SyncSpawnEventCode,
                null,
                new RaiseEventOptions { CachingOption = EventCaching.RemoveFromRoomCache },
                SendOptions.SendReliable
            );

            object[] spawnData = new object[] { canSpawn };
            // The earlier raise clears cached events with this code, so players joining later
            // receive only this newest value; Others is used because the host has already set
            // canSpawn locally.
            var options = new RaiseEventOptions { Receivers = ReceiverGroup.Others, CachingOption = EventCaching.AddToRoomCache };
            PhotonNetwork.RaiseEvent(SyncSpawnEventCode, spawnData, options, SendOptions.SendReliable);

            Logger.LogDebug($"[Network] Sending spawn results to lobby: {canSpawn}");
        }

        public void OnEvent(EventData photonEvent)
        {
            if (photonEvent.Code != SyncSpawnEventCode)
                return;

            // Any payload that is not an object array whose first element is a bool is ignored,
            // leaving canSpawn unchanged.
            if (photonEvent.CustomData is object[] data && data.Length > 0 && data[0] is bool spawnFromHost)
            {
                canSpawn = spawnFromHost;
                Logger.LogDebug("[Network] Received spawn results from host.");

                if (canSpawn)
                    Logger.LogInfo("[Network] Lobby host spawned Halloween extraction pillars on map!");
            }
        }

        private void PatchAllMethodsOnType(Type targetType)
        {
            var prefix = new HarmonyMethod(typeof(ExtractionPatches), nameof(ExtractionPatches.Prefix));
            var finalizer = new HarmonyMethod(typeof(ExtractionPatches), nameof(ExtractionPatches.Finalizer));

            foreach (var method in AccessTools.GetDeclaredMethods(targetType))
            {
                // Abstract methods have no body, and generic methods are skipped as well.
                if (method.IsAbstract || method.ContainsGenericParameters || method.IsGenericMethod)
                    continue;

                try
                {
                    // A method that Harmony refuses is logged at debug level and skipped, so
                    // patching carries on with the rest of the type.
                    harmony.Patch(method, prefix: prefix, finalizer: finalizer);
                }
                catch (Exception ex)
                {
                    Logger.LogDebug($"Skipped {targetType.Name}.{method.Name}: {ex.Message}");
                }
            }
        }
    }
}
