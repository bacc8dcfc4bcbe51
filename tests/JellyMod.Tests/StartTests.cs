/*
 * Loads the plugin through BepInEx's Chainloader and checks what start-up leaves behind: one
 * Plugin instance, a config file holding each setting with its default, and Harmony patches on a
 * set of game methods. It also checks that the Jammy prefab exists once loading finishes.
 */
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Bootstrap;
using HarmonyLib;
using Xunit;

namespace JellyMod.Tests
{
    public class StartTests
    {
        [Fact]
        public void PluginStartsOnceWritesEverySettingAndPatchesTheGame()
        {
            Host.Start();
            // The plugins are loaded from the assembly that holds Plugin.
            Chainloader.LoadPlugins(typeof(Plugin).Assembly);

            Assert.Single(Chainloader.Plugins.Values.OfType<Plugin>());
            string text = File.ReadAllText(Host.ConfigFile);
            // The list holds 37 setting lines with their defaults plus the section headers; the
            // count below expects 40, so three more settings are written that the list does not
            // check by value.
            string[] expected =
            {
                "[Jelly]", "Speed = 1", "Damage = 2", "[Jammy]", "Enabled = true", "SplitCount = 2", "Damage = 4",
                "[MiniJammy]", "Size = 0.4", "Mass = 1.5", "GrabUpgrades = 2", "CartEscapeSpeed = 1.8",
                "[Pounce]", "WindupSeconds = 0.4", "[Patrol]", "ZoneStay = 40", "LootPull = 1", "ItemsPerZone = 1", "ItemCooldown = 45",
                "[Extraction]", "StickySpeed = 0.1", "StickyArea = 0.6", "[Items]", "AbsorbHeads = true", "PitItemGrace = 5",
                "[Players]", "RescueGrabHelps = true", "EscapeHint = OncePerCampaign",
                "[Inside]", "TintJelly = 0.2", "TintJammy = 0.07", "VoiceCutoff = 725", "VoiceVolume = 0.8",
                "[Audio]", "HopVolume = 3", "[Animation]", "SquashStretch = 0.8", "HopHeight = 0.8", "Wiggle = 0.8",
                "[Meld]", "Enabled = true", "MaxDistance = 30", "FullDistance = 12", "FullCubes = 3", "CrowdCubes = 4", "Wobble = 1", "Haze = 0.2",
                "[Performance]", "Log Perf = false", "[Debug]", "GrabLog = false",
            };
            foreach (string line in expected) Assert.Contains(line, text);
            // A line counts as a setting when it is not a # comment and contains " = ".
            Assert.Equal(40, text.Split('\n').Count(l => !l.StartsWith("#") && l.Contains(" = ")));

            MethodBase[] patched = Harmony.GetAllPatchedMethods().ToArray();
            foreach (var (type, method) in new[]
            {
                (typeof(PlayerDeathHead), "Revive"), (typeof(EnemyHealth), "Hurt"), (typeof(HurtCollider), "EnemyHurt"),
                (typeof(PlayerHealth), "Hurt"), (typeof(PhysGrabber), "RayCheck"), (typeof(EnemyDirector), "PickEnemies"),
                (typeof(PhysGrabObjectImpactDetector), "DestroyObject"), (typeof(ItemGrenadeShockwave), "Explosion"),
            })
            {
                // Each pair must be among the methods Harmony reports as patched, matched by
                // declaring type and name.
                Assert.Contains(patched, m => m.DeclaringType == type && m.Name == method);
            }
            Assert.NotNull(JellyVariants.JammyPrefab);
        }
    }
}
