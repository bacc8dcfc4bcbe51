using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Logging;
using Photon.Pun;
using REPOLib;
using REPOLib.Modules;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace JellyMod.Tests
{
    /// <summary>The host's part, as the example does it: the plug-in started once per run, a fresh level per test.</summary>
    internal static class Host
    {
        private static bool _started;

        /// <summary>Every line the plug-in logged since the level was made.</summary>
        internal static readonly List<string> Log = new List<string>();

        internal static string ConfigFile => Path.Combine(Paths.ConfigPath, Plugin.GUID + ".cfg");

        internal static void Start()
        {
            if (_started) return;
            _started = true;
            if (Directory.Exists(Paths.ConfigPath)) Directory.Delete(Paths.ConfigPath, true);
            ManualLogSource.LogEvent += (level, text) => Log.Add(text);
            Chainloader.LoadPlugins(typeof(Plugin).Assembly);
            BundleLoader.LoadAllBundles();
        }

        /// <summary>A new level, offline, with the local player standing at the origin; randomness starts from the seed.</summary>
        internal static PlayerAvatar Level(int seed = 0)
        {
            Start();
            UnityEngine.Random.InitState(seed);
            PhotonNetwork.GoOffline();
            LevelGenerator.Generate();
            Log.Clear();
            return LevelGenerator.AddPlayer("Local", Vector3.zero, true);
        }

        /// <summary>Spawns the enemy of that setup at the spot through the game's spawning; returns its controller.</summary>
        internal static JellyController Spawn(string setupName, Vector3 at)
        {
            EnemySetup setup = setupName == JellyVariants.MiniPrefabName ? JellyVariants.MiniSetup
                : Enemies.RegisteredEnemies.First(s => s.name == setupName);
            EnemyParent parent = Enemies.SpawnEnemy(setup, at, Quaternion.identity, false).Single();
            return parent.GetComponentInChildren<JellyController>();
        }

        internal static void Run(float seconds) => StandInEngine.Run(seconds);

        /// <summary>A cart at the spot, standing 2 s first: the Jellies share a cart list they rebuild at most every 2 s.</summary>
        internal static void Cart(Vector3 at)
        {
            LevelGenerator.SpawnCart(at);
            Run(2f);
        }

        /// <summary>Runs frames until done() holds or the time is up; true when it held.</summary>
        internal static bool RunUntil(Func<bool> done, float seconds)
        {
            for (float t = 0f; t < seconds && !done(); t += StandInEngine.FrameTime) StandInEngine.Frame();
            return done();
        }

        /// <summary>The cube's physics body.</summary>
        internal static Rigidbody Body(JellyController jelly) => jelly.GetComponent<Enemy>().Rigidbody.rb;

        /// <summary>The collider core of the cube's body.</summary>
        internal static BoxCollider Core(JellyController jelly) => Body(jelly).GetComponentInChildren<BoxCollider>();

        /// <summary>A solid box in the level.</summary>
        internal static BoxCollider Box(string name, Vector3 centre, Vector3 size)
        {
            BoxCollider box = new GameObject(name).AddComponent<BoxCollider>();
            box.transform.position = centre;
            box.size = size;
            return box;
        }

        internal static bool Logged(string text) => Log.Any(line => line.Contains(text));
    }
}
