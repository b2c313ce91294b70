/*
 * Checks the music presets on the panel: a preset click sets the cycle and stretch and plays its
 * file. A file that fails to play still changes those parameters, and a looping track plays on
 * until the level is left. Audio calls Single, so it fails unless the scene holds exactly one
 * AudioSource, inactive ones included.
 */
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;

namespace JellyInteractMod.Tests
{
    public class MusicTests : LevelTest
    {
        private static AudioSource Audio => Object.FindObjectsByType<AudioSource>(FindObjectsInactive.Include, FindObjectsSortMode.None).Single();

        [Fact]
        public void A_preset_sets_its_parameters_and_plays_its_file_for_its_length()
        {
            Start();
            // F7 opens the panel, and row 24 applies the first preset, which writes 0.463 and 2.5
            // into the settings.
            string log = Run("key", "F7", "click", "24", "wait", "0.1");
            Assert.Contains("[Jelly] preset [朋友的酒] -> cycle=0.463s stretch=x2.50", log);
            Assert.Equal(0.463f, Plugin.CycleSeconds.Value);
            Assert.Equal(2.5f, Plugin.StretchMultiplier.Value);
            Assert.True(Audio.isPlaying);
            Assert.InRange(Audio.clip.length, 3f, 3.2f);
            Assert.Contains("[Jelly] playing A Drink with Friends.mp3 (" + Audio.clip.length.ToString("F1") + "s, loop=False)", log);

            // The second preset takes over; without loop it ends after its length.
            Assert.Contains("[Jelly] playing Funky Town .mp3 (4.1s, loop=False)", Run("click", "25", "wait", "0.1"));
            // The second clip lasts 4.1 s. At 0.1 + 3.9 = 4.0 s it is still playing, and at 4.2 s
            // it has stopped because loop is off.
            Run("wait", "3.9");
            Assert.True(Audio.isPlaying);
            Run("wait", "0.2");
            Assert.False(Audio.isPlaying);
        }

        [Fact]
        public void Undecodable_missing_and_switched_off_music_only_change_the_parameters()
        {
            Directory.CreateDirectory("mine");
            // A text file named as an mp3 fails to decode, even after the retry through a temp
            // path. A file that does not exist is only logged, and neither one plays.
            File.WriteAllText(Path.Combine("mine", "bad.mp3"), "not audio");
            Start("[6.Music]", "MusicFolder = " + Path.Combine(Dir, "mine"), "Preset1File = bad.mp3", "Preset2File = nothing.mp3");
            string log = Run("key", "F7", "click", "24", "wait", "0.1");
            Assert.Contains("[Warning:A-Drink-with-Friends] [Jelly] music decode failed", log);
            Assert.Contains("[Jelly] retrying via temp path", log);
            Assert.Contains("[Jelly] music could not be decoded: bad.mp3", log);
            Assert.Contains("[Jelly] music not found: nothing.mp3", Run("click", "25", "wait", "0.1"));
            Assert.False(Audio.isPlaying);

            // Row 27 switches music off, and after that a preset still writes its cycle.
            Assert.Contains("[Jelly] music OFF", Run("click", "27"));
            log = Run("click", "24", "wait", "0.1");
            Assert.Contains("[Jelly] music is off, preset only changed the parameters", log);
            Assert.Equal(0.463f, Plugin.CycleSeconds.Value);
        }

        [Fact]
        public void Looping_music_plays_on_until_the_level_is_left()
        {
            Start("[6.Music]", "LoopMusic = true");
            Run("key", "F7", "click", "24", "wait", "5");
            Assert.True(Audio.isPlaying && Audio.loop);
            // Row 29 flips looping. The second click turns it back on before leaving the level
            // stops the music.
            Run("click", "29");
            Assert.False(Audio.loop);
            Run("click", "29");
            Assert.Contains("[Jelly] left the level, music stopped", Run("leave"));
            Assert.False(Audio.isPlaying);
        }
    }
}
