// The host's part, as the game does it: loads the plug-in as BepInEx would, loads the bundles, makes a level with the local
// player, spawns a Jelly and a Jammy near it and plays a few seconds; once swallowed, the player mashes Jump. Seeded, so a
// run replays the same way.
using System;
using System.Linq;
using System.Reflection;
using BepInEx.Bootstrap;
using REPOLib;
using REPOLib.Modules;
using UnityEngine;

UnityEngine.Random.InitState(1);
Chainloader.LoadPlugins(Assembly.Load("JellyMod"));
BundleLoader.LoadAllBundles();
LevelGenerator.Generate();
PlayerAvatar player = LevelGenerator.AddPlayer("Player", Vector3.zero, true);
Enemies.SpawnEnemy(Enemies.RegisteredEnemies.First(s => s.name == "Enemy - Jelly"), new Vector3(3f, 0f, 0f), Quaternion.identity, false);
Enemies.SpawnEnemy(Enemies.RegisteredEnemies.First(s => s.name == "Enemy - Jammy"), new Vector3(-8f, 0f, 8f), Quaternion.identity, false);

bool swallowed = false;
for (int frame = 0; frame < 60 * 20; frame++)
{
    bool inside = EnemyDirector.instance.debugNoVision.Contains(player.steamID);
    if (inside && !swallowed) Console.WriteLine($"[host] {Time.time:0.0} s: the player is inside a cube, mashing Jump.");
    if (!inside && swallowed) Console.WriteLine($"[host] {Time.time:0.0} s: the player is out again.");
    swallowed = inside;
    if (inside && frame % 6 == 0) InputManager.Press(InputKey.Jump);
    StandInEngine.Frame();
}
Console.WriteLine($"[host] done: {Time.time:0.0} s played, player health {player.playerHealth.health}, {StandInEngine.Exceptions.Count} exception(s).");
