// The host's part, and no more: loads the plug-in as BepInEx does, raises the game's start-up events, brings in the
// local player and runs frames. What the plug-in does shows in its own log lines.
using System;
using System.IO;
using BepInEx.Bootstrap;
using Jotunn.Managers;
using UnityEngine;

GameHost.Start();
Chainloader.LoadPlugins(Path.Combine(AppContext.BaseDirectory, "Hearthfolk.dll"));
PrefabManager.RaiseVanillaPrefabsAvailable();
GameHost.SpawnLocalPlayer(Vector3.zero, 1L, "Exile");
Host.RunFrames(50, 0.1f);
UnityEngine.Object.Destroy(Chainloader.ManagerObject);
Host.RunFrames(1, 0.1f);
