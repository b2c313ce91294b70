/*
 * Checks the settings panel through key, click, type, slide and lang commands. Engine.Screen lists
 * each drawn control as a row number, a kind and its text. The screen index starts at 0 while row
 * numbers start at 1, so row 6 is Screen[5].
 */
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using Xunit;

namespace JellyInteractMod.Tests
{
    public class PanelTests : LevelTest
    {
        [Fact]
        public void Clicking_a_row_flips_its_setting_and_the_models_follow()
        {
            Start();
            Assert.Contains("[Jelly] panel open", Run("key", "F7"));
            Assert.Equal(new[] { "5 Label Rotation", "6 Button ON" }, new[] { Engine.Screen[4], Engine.Screen[5] });
            // Clicking row 6 saves EnableRotation = false. After the wait for the next scan,
            // Rocket's left edge holds still while its top keeps moving.
            Run("click", "6", "wait", "2.1");
            Assert.Contains("EnableRotation = false", File.ReadAllText(ConfigPath));
            Assert.Equal("6 Button OFF", Engine.Screen[5]);

            // Rotation off: the models only stretch.
            var a = Pose("Rocket");
            Run("wait", "0.3");
            var b = Pose("Rocket");
            Assert.Equal(a.min.x, b.min.x, 2);
            Assert.NotEqual(a.max.y, b.max.y, 2);

            // Switching the language relabels row 5, and row 34 closes the panel, so nothing is
            // drawn.
            Run("lang", "zh", "wait", "0.02");
            Assert.Equal("5 Label 旋转", Engine.Screen[4]);
            Run("click", "34", "wait", "0.02");
            Assert.Empty(Engine.Screen);
        }

        [Fact]
        public void Typed_seconds_are_parsed_and_clamped_and_the_axis_button_cycles()
        {
            Start();
            Run("key", "F7", "type", "13", "0.5");
            Assert.Equal(0.5f, Plugin.CycleSeconds.Value);
            // Text that cannot be parsed leaves 0.5 in place, and 100 is clamped to 60. The slider
            // on row 12 sets 5, which the field on row 13 shows with two decimals.
            Run("type", "13", "abc");
            Assert.Equal(0.5f, Plugin.CycleSeconds.Value);
            Run("type", "13", "100");
            Assert.Equal(60f, Plugin.CycleSeconds.Value);
            Run("slide", "12", "5", "wait", "0.02");
            Assert.Equal(5f, Plugin.CycleSeconds.Value);
            Assert.Equal("13 TextField 5.00", Engine.Screen[12]);

            var axes = new List<string>();
            // Starting from the default Y, four clicks on row 21 pass through X, Z and XY and come
            // back to Y.
            for (int i = 0; i < 4; i++) { Run("click", "21"); axes.Add(Plugin.RotationAxis.Value); }
            Assert.Equal(new[] { "X", "Z", "XY", "Y" }, axes);
        }

        [Fact]
        public void Hot_keys_follow_the_settings_file()
        {
            Start("[1.General]", "PanelKey = F8", "ToggleKey = T", "OpenPanelOnStart = true");
            Run("wait", "0.02");
            Assert.Equal("2 Label F8 toggles this panel · T toggles the mod", Engine.Screen[1]);
            Assert.Contains("[Jelly] panel closed", Run("key", "F8"));
            Assert.Contains("[Jelly] OFF", Run("key", "T"));
            Assert.False(Plugin.Enabled.Value);
            Assert.Contains("[Jelly] ON", Run("key", "T"));
            // Once the keys are rebound, the old F7 and O keys log nothing.
            Assert.Empty(Run("key", "F7", "key", "O"));
        }

        [Fact]
        public void The_cursor_is_free_while_the_panel_is_open_and_the_patch_goes_with_the_plugin()
        {
            Start();
            Assert.Equal("cursor: Locked hidden", Run("wait", "0.1", "cursor").Trim());
            Assert.Equal("cursor: None visible", Run("key", "F7", "wait", "0.1", "cursor").Trim().Split('\n')[^1]);
            Assert.Equal("cursor: Locked hidden", Run("key", "F7", "cursor").Trim().Split('\n')[^1]);

            Run("key", "F7");
            // After the plugin is destroyed with the panel shown, PanelVisible stays true, yet the
            // cursor is locked and hidden again.
            Object.Destroy(Host.Plugin);
            Run("wait", "0.1");
            Assert.True(Plugin.PanelVisible);
            Assert.Equal("cursor: Locked hidden", Run("cursor").Trim());
        }
    }
}
