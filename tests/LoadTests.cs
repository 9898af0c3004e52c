/*
 * Loads the plugin twice, with a check after each load. The first load checks the written config
 * file, the admin-only tag, the HUD component, localization, the Harmony patch on
 * Player.SetControls and the startup log line. The config text is then edited and the plugin
 * loaded again, which checks that edited values are read back and that an out-of-range value is
 * stored within its range.
 */
using System.IO;
using System.Linq;
using BepInEx.Bootstrap;
using HarmonyLib;
using Jotunn.Configs;
using UnityEngine;
using Xunit;

namespace CoreGyro.Tests
{
    public sealed class LoadTests : GyroTest
    {
        /// <summary>
        /// The config file is named after the plugin Id and lives in this test's own config folder.
        /// </summary>
        string ConfigFile => Path.Combine(ConfigPath, GyroPlugin.Id + ".cfg");

        [Fact]
        public void LoadingBindsWritesAndReadsTheConfigAndHooksIntoTheGame()
        {
            Load();
            var plugin = Chainloader.ManagerObject.GetComponent<GyroPlugin>();
            var text = File.ReadAllText(ConfigFile);
            Assert.Contains("[Flight]", text);
            // Carriage returns are stripped first so the two-line match works whatever line
            // endings the file was written with.
            Assert.Contains("# Acceptable value range: From 5 to 22\nMaximumSpeedMpsV3 = 22", text.Replace("\r", ""));
            Assert.Contains("Accelerate = LeftShift", text);
            Assert.Contains("[Camera]", text);
            Assert.True(plugin.MaxSpeed.Description.Tags.OfType<ConfigurationManagerAttributes>().Single().IsAdminOnly);
            Assert.Empty(plugin.Hover.Description.Tags);
            Assert.NotNull(plugin.GetComponent<GyroHUD>());
            Assert.Equal("Core Gyro", Localization.instance.Localize("$cg_name"));
            var patches = Harmony.GetPatchInfo(AccessTools.Method(typeof(Player), nameof(Player.SetControls)));
            Assert.Contains(GyroPlugin.Id, patches.Owners);
            Assert.Contains("[Info   :Core Gyro] Core Gyro loading", Log.ToString());

            // The config file uses different key names from the plugin properties: SeatedDistance
            // for CameraDistance, TurnRate for YawRate and HoverMode for Hover. Each Replace only
            // works if its default text appears exactly as written here.
            File.WriteAllText(ConfigFile, File.ReadAllText(ConfigFile).Replace("SeatedDistance = 8", "SeatedDistance = 50")
                .Replace("TurnRate = 35", "TurnRate = 44").Replace("HoverMode = V", "HoverMode = G + LeftAlt"));
            Load();
            plugin = Chainloader.ManagerObject.GetComponent<GyroPlugin>();
            Assert.Equal(20f, plugin.CameraDistance.Value);
            Assert.Equal(44f, plugin.YawRate.Value);
            Assert.Equal(KeyCode.G, plugin.Hover.Value.MainKey);
            // "G + LeftAlt" becomes main key G with a single LeftAlt modifier.
            Assert.Equal(new[] { KeyCode.LeftAlt }, plugin.Hover.Value.Modifiers);
            Assert.Contains("SeatedDistance = 20", File.ReadAllText(ConfigFile));
        }
    }
}
