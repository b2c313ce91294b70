/*
 * Checks that loading writes every settings entry with its default value, and that a restart reads
 * edited values back within their ranges.
 */
using System.IO;
using UnityEngine;
using Xunit;

namespace JellyInteractMod.Tests
{
    public class SettingsTests : LevelTest
    {
        [Fact]
        public void Loading_writes_every_entry_and_an_edited_value_is_used_within_its_range()
        {
            Start();
            Assert.Contains("[Info   :A-Drink-with-Friends] [Jelly] JellyInteract v1.5.6 loaded", Log);
            string text = File.ReadAllText(ConfigPath);
            foreach (var entry in new[] { "[1.General]", "ToggleKey = O", "OpenPanelOnStart = false", "[2.Animation]", "CycleSeconds = 2",
                "RotationAxis = Y", "[3.Scope]", "AffectBots = false", "[4.Safety]", "ScanInterval = 2", "[5.Debug]", "DiagnoseFilter = ",
                "[6.Music]", "Preset1Cycle = 0.463", "Preset2File = Funky Town .mp3" })
                Assert.Contains(entry, text);

            // After Engine.Reset the file is rewritten and Host.Start runs again. The CycleSeconds
            // value of 500 becomes 60, and the new ToggleKey P switches the mod off and saves
            // Enabled = false.
            Engine.Reset();
            File.WriteAllText(ConfigPath, text.Replace("CycleSeconds = 2", "CycleSeconds = 500").Replace("ToggleKey = O", "ToggleKey = P"));
            Host.Start();
            Assert.Equal(60f, Plugin.CycleSeconds.Value);
            Assert.Contains("[Jelly] OFF", Run("key", "P"));
            Assert.Contains("Enabled = false", File.ReadAllText(ConfigPath));
        }
    }
}
