/*
 * Checks which objects the jelly animation picks as targets, how they spin and stretch, and that
 * they are put back afterwards. Each test calls Start with optional settings-file lines and
 * advances the level through Run. It then reads Pose for a named object: its anim flag, its min
 * and max bounds and its collider text show what the animator did. Some tests change Plugin
 * entries partway through so that the next scan picks them up.
 */
using System.Linq;
using UnityEngine;
using Xunit;

namespace JellyInteractMod.Tests
{
    public class JellyTests : LevelTest
    {
        [Fact]
        public void Targets_spin_and_stretch_with_their_lowest_point_kept()
        {
            Start();
            // The 2.1-second wait runs just past the ScanInterval of 2 that the settings file
            // starts with. Each name is also the assertion message, so a failure names its object.
            Run("wait", "2.1");
            foreach (var name in new[] { "Crate", "Apple", "Rocket", "Far Crate", "Player (Remote)", "BackpackOnBack", "Campfire" })
                Assert.True(Pose(name).anim, name);
            foreach (var name in new[] { "Rock", "Mushroom Zombie", "Player", "Flask" })
                Assert.False(Pose(name).anim, name);

            // Two poses taken 0.3 s apart must differ in width, which is the spin, and in top
            // height, which is the stretch, to two decimal places. The bottom stays on y = 0 in
            // both.
            var a = Pose("Rocket");
            Run("wait", "0.3");
            var b = Pose("Rocket");
            Assert.NotEqual(a.max.x - a.min.x, b.max.x - b.min.x, 2);
            Assert.NotEqual(a.max.y, b.max.y, 2);
            Assert.Equal(0f, a.min.y, 2);
            Assert.Equal(0f, b.min.y, 2);

            // The other player only stretches, on its feet.
            var p = Pose("Player (Remote)");
            // The width held at 0.6 while the top leaves its rest height of 1.8 means a stretch
            // with no spin.
            Assert.Equal(0.6f, p.max.x - p.min.x, 2);
            Assert.NotEqual(1.8f, p.max.y, 2);
            Assert.Equal(0f, p.min.y, 2);
        }

        [Fact]
        public void Scope_and_exclusion_settings_pick_the_targets_and_a_dropped_one_is_restored()
        {
            // AffectBots brings the zombie in. The exclusion lists drop Campfire by type and Rock
            // by name, and MaxDistance 50 leaves out Far Crate, which stands at x = 200.
            Start("[3.Scope]", "AffectBots = true", "ExcludeTypes = Campfire", "ExcludeNames = Rock", "[4.Safety]", "MaxDistance = 50");
            Run("wait", "2.1");
            Assert.True(Pose("Mushroom Zombie").anim);
            Assert.False(Pose("Campfire").anim);
            Assert.False(Pose("Rock").anim);
            Assert.True(Pose("Rocket").anim);
            Assert.False(Pose("Far Crate").anim);

            // Assigning the entry replaces ExcludeNames outright, so the next scan sees only Crate
            // excluded and characters switched off.
            Plugin.ExcludeNames.Value = "Crate";
            Plugin.AffectCharacters.Value = false;
            Run("wait", "2");
            var crate = Pose("Crate");
            Assert.False(crate.anim);
            // The rest bounds are the crate's 0.6 by 0.8 by 0.4 box about (2, 0, 5), so a dropped
            // target returns exactly, with its renderer shown again.
            Assert.Equal("(1.70, 0.00, 4.80) (2.30, 0.80, 5.20)", crate.min + " " + crate.max);
            Assert.True(Level("Crate").GetComponent<MeshRenderer>().enabled);
            var remote = Pose("Player (Remote)");
            Assert.False(remote.anim);
            Assert.Equal(1.8f, remote.max.y, 2);
            Assert.True(Pose("BackpackOnBack").anim);
        }

        [Fact]
        public void A_model_with_its_collider_on_the_root_moves_through_proxies_and_the_collider_stays()
        {
            Start();
            var crate = Level("Crate");
            Run("wait", "2.1");
            // The crate's renderer sits on the root with its collider, so that renderer is hidden
            // while proxies animate. The collider and the root stay at (2, 0, 5) with no rotation.
            Assert.False(crate.GetComponent<MeshRenderer>().enabled);
            var a = Pose("Crate");
            Run("wait", "0.3");
            var b = Pose("Crate");
            Assert.NotEqual(a.max.y, b.max.y, 2);
            Assert.Equal("(2.00, 0.00, 5.00)", a.colliders);
            Assert.Equal(a.colliders, b.colliders);
            Assert.Equal("(2.00000, 0.00000, 5.00000)", crate.transform.position.ToString("F5"));
            Assert.Equal(0f, Quaternion.Angle(Quaternion.identity, crate.transform.rotation));
        }

        [Fact]
        public void Switching_off_or_leaving_the_level_restores_every_model()
        {
            Start();
            var model = Level("Rocket").transform.GetComponentInChildren<MeshRenderer>().transform;
            var crateRenderer = Level("Crate").GetComponent<MeshRenderer>();
            Run("wait", "2.3");
            Assert.True(model.localScale != Vector3.one);
            // O is the default ToggleKey. Switching off gives the model unit scale, zero offset
            // and identity rotation, and Rocket's box about (4, 0, -3) matches the crate's size.
            Run("key", "O");
            Assert.True(model.localScale == Vector3.one && model.localPosition == Vector3.zero);
            Assert.Equal(0f, Quaternion.Angle(Quaternion.identity, model.localRotation));
            Assert.Equal("(3.70, 0.00, -3.20) (4.30, 0.80, -2.80)", Pose("Rocket").min + " " + Pose("Rocket").max);

            Run("key", "O", "wait", "0.1");
            Assert.True(model.localScale != Vector3.one);
            Run("leave");
            Assert.True(model.localScale == Vector3.one);
            Assert.True(crateRenderer.enabled);
        }

        [Fact]
        public void A_target_inside_an_animated_one_follows_it_but_the_backpack_keeps_its_own()
        {
            // Only Campfire is excluded at first, so the kettle placed inside it becomes its own
            // target. Diagnose reports are limited to the filter names.
            Start("[3.Scope]", "ExcludeTypes = Campfire", "[5.Debug]", "Diagnose = true", "DiagnoseFilter = Kettle, Back");
            var kettle = new GameObject("Kettle");
            kettle.transform.SetParent(Level("Campfire").transform, false);
            kettle.AddComponent<Item>();
            kettle.AddComponent<MeshFilter>().sharedMesh = new Mesh { bounds = new Bounds(Vector3.zero, Vector3.one) };
            kettle.AddComponent<MeshRenderer>();
            Run("wait", "2.1");
            var first = kettle.GetComponent<JellyAnimator>();
            Assert.NotNull(first);
            var backpack = Level("BackpackOnBack").GetComponent<JellyAnimator>();
            Assert.NotNull(backpack);

            // Once the campfire is a target it takes over and the kettle follows it.
            Plugin.ExcludeTypes.Value = "";
            Run("wait", "2");
            Assert.NotNull(Level("Campfire").GetComponent<JellyAnimator>());
            // The == comparison uses Unity's destroyed-object check, and it shows the kettle's
            // first animator is gone once its parent animates.
            Assert.True(first == null);
            string log = Run("wait", "2");
            Assert.Contains("[Jelly] FOLLOW Kettle :: Item follows parent", log);
            Assert.Null(kettle.GetComponent<JellyAnimator>());
            Assert.Same(backpack, Level("BackpackOnBack").GetComponent<JellyAnimator>());
            Assert.True(backpack);

            // Diagnose lines: one report per new animator, only those the filter names.
            Assert.Single(Log.Split('\n'), l => l.Contains("BackpackOnBack :: type=BackpackOnBackVisuals"));
            Assert.DoesNotContain("Crate", Log);
        }

        [Fact]
        public void Local_axis_space_turns_each_model_about_its_own_vertical_axis_in_place()
        {
            Start("[2.Animation]", "AxisSpace = Local");
            Run("wait", "2.3");
            var far = Pose("Far Crate");
            Assert.Equal(200f, (far.min.x + far.max.x) / 2f, 1);
            Assert.Equal(0f, far.min.y, 2);
            // The apple lies on its side: it stretches along the world x axis, its foot at x = -2.
            var apple = Pose("Apple");
            // The apple's foot stays at x = -2 while its width along x changes, so the stretch
            // follows its tipped axis.
            Assert.Equal(-2f, apple.max.x, 2);
            Assert.NotEqual(0.8f, apple.max.x - apple.min.x, 2);
        }
    }
}
