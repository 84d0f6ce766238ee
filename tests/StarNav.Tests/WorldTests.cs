/*
 * Runs the plugin and the world inside the test process through a single WorldFixture. xUnit
 * builds the fixture once for the in-process collection, so every WorldTests test shares one
 * world. That includes pieces spawned and option values set by earlier tests. The fixture's
 * constructor writes the config first, then loads the plugins, starts the world and sets time of
 * day 0.
 */
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;

namespace StarNav.Tests
{
    // What the start cannot show: the mod loaded and the world started in this process, joined as
    // the start joins them.
    public class WorldFixture
    {
        public WorldFixture()
        {
            string config = Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config");
            Directory.CreateDirectory(config);
            // The config file must exist before LoadPlugins so that the options bind to it; equal
            // meteor intervals of 2 keep the gap between meteors fixed and short.
            File.WriteAllText(Path.Combine(config, "author.starnav.cfg"), Session.Sky +
                "[9 - Experimental star sky]\nMeteorMinInterval = 2\nMeteorMaxInterval = 2\n");
            BepInEx.Bootstrap.Chainloader.LoadPlugins(typeof(StarNavPlugin).Assembly);
            GameWorld.Start(true);
            GameWorld.Type("starnav tod 0");
            GameWorld.Wait(1f);
        }
    }

    [CollectionDefinition("in-process")]
    public class InProcess : ICollectionFixture<WorldFixture> { }

    [Collection("in-process")]
    public class WorldTests
    {
        [Fact]
        public void AMistlandsVitiClearsTheMistAroundIt()
        {
            GameWorld.Spawn("StarNav_Viti_512", 0f, 20f);
            GameWorld.Spawn("StarNav_Viti_1", 300f, 0f);
            GameWorld.Wait(1f);
            // Points at z 65 and z 75 lie 45 m and 55 m from the _512 piece spawned at 0 20, so
            // its cleared radius falls between those two. The _1 piece at 300 0 does not clear its
            // own spot.
            Assert.True(Demister.IsClearOfMist(new Vector3(0f, 0f, 65f)));
            Assert.False(Demister.IsClearOfMist(new Vector3(0f, 0f, 75f)));
            Assert.False(Demister.IsClearOfMist(new Vector3(300f, 0f, 0f)));
        }

        [Fact]
        public void TheVanillaStarsAreHiddenAndMeteorsFallAtNight()
        {
            Assert.Equal(0f, RenderSettings.skybox.GetFloat("_StarExposure"));
            bool meteor = false;
            // Runs at most 1800 steps and stops at the first enabled renderer named Meteor; the
            // fixture has already set time of day 0.
            for (int frame = 0; frame < 60 * 30 && !meteor; frame++)
            {
                GameWorld.Step();
                meteor = Object.FindObjectsOfType<MeshRenderer>().Any(r => r.name == "Meteor" && r.enabled);
            }
            Assert.True(meteor);
        }

        [Fact]
        public void YggdrasilGetsItsLookBackWhenTheOptionIsKeepOrTheTweakGoes()
        {
            Renderer tree = Object.FindObjectsOfType<MeshRenderer>().Single(r => r.name == "Yggdrasil");
            Color original = tree.sharedMaterial.color;
            StarNavPlugin.Yggdrasil.Value = StarNavPlugin.YggdrasilMode.Hide;
            YggdrasilTweak.Create();
            GameWorld.Wait(1f);
            Assert.False(tree.enabled);
            StarNavPlugin.Yggdrasil.Value = StarNavPlugin.YggdrasilMode.Keep;
            GameWorld.Step();
            Assert.True(tree.enabled && !tree.forceRenderingOff);
            Assert.Equal(original, tree.sharedMaterial.color);

            StarNavPlugin.YggdrasilDim.Value = 0.5f;
            StarNavPlugin.Yggdrasil.Value = StarNavPlugin.YggdrasilMode.Dim;
            GameWorld.Step();
            Assert.Equal(original.g * 0.5f, tree.sharedMaterial.color.g, 3);
            Object.Destroy(YggdrasilTweak.Instance.gameObject);
            GameWorld.Step();
            Assert.Equal(original, tree.sharedMaterial.color);
            // Resets the option so that later tests in the shared world find the tree shown.
            StarNavPlugin.Yggdrasil.Value = StarNavPlugin.YggdrasilMode.Keep;
        }
    }
}
