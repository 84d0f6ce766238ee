using System.IO;
using BepInEx.Configuration;
using UnityEngine;
using Xunit;

namespace StarNav.Tests
{
    // The rules the jobs rest on, called directly.
    [Collection("in-process")]
    public class RuleTests
    {
        [Fact]
        public void StarVisibilityTakesTheWorseOfFogAndCloudTimesNightAndWet()
        {
            var kept = (StarNavPlugin.FogClearDensity, StarNavPlugin.FogThickDensity, StarNavPlugin.CloudClearOpacity, StarNavPlugin.CloudOvercastOpacity);
            var config = new ConfigFile(Path.Combine(Path.GetTempPath(), "starnav-rules-" + System.Guid.NewGuid() + ".cfg"), false);
            StarNavPlugin.FogClearDensity = config.Bind("s", "FogClear", 0.013f, "");
            StarNavPlugin.FogThickDensity = config.Bind("s", "FogThick", 0.045f, "");
            StarNavPlugin.CloudClearOpacity = config.Bind("s", "CloudClear", 9.5f, "");
            StarNavPlugin.CloudOvercastOpacity = config.Bind("s", "CloudOvercast", 16f, "");
            StarNavPlugin.SkyState.NightInt = 1f;
            StarNavPlugin.SkyState.FogDensity = 0.01f;
            StarNavPlugin.SkyState.CloudOpacity = 5f;
            StarNavPlugin.SkyState.Wet = false;
            Assert.Equal(1f, StarNavPlugin.SkyState.StarVisibility(), 3);

            StarNavPlugin.SkyState.FogDensity = 0.029f;                // halfway to thick fog
            StarNavPlugin.SkyState.CloudOpacity = 12.75f;              // halfway to overcast as well
            StarNavPlugin.SkyState.Wet = true;
            Assert.Equal(0.5f * 0.35f, StarNavPlugin.SkyState.StarVisibility(), 3);

            StarNavPlugin.SkyState.Wet = false;
            StarNavPlugin.SkyState.FogDensity = 0.05f;                 // thick fog hides all
            Assert.Equal(0f, StarNavPlugin.SkyState.StarVisibility(), 3);

            StarNavPlugin.SkyState.FogDensity = 0.01f;
            StarNavPlugin.CloudOvercastOpacity.Value = 9.5f;           // no span: at least 0.5 wide
            StarNavPlugin.SkyState.CloudOpacity = 9.75f;
            Assert.Equal(0.5f, StarNavPlugin.SkyState.StarVisibility(), 3);

            StarNavPlugin.SkyState.CloudOpacity = 5f;
            StarNavPlugin.SkyState.NightInt = 0.395f;                  // half way up the night ramp
            Assert.Equal(0.5f, StarNavPlugin.SkyState.StarVisibility(), 3);
            StarNavPlugin.SkyState.NightInt = 0.1f;                    // day
            Assert.Equal(0f, StarNavPlugin.SkyState.StarVisibility(), 3);
            (StarNavPlugin.FogClearDensity, StarNavPlugin.FogThickDensity, StarNavPlugin.CloudClearOpacity, StarNavPlugin.CloudOvercastOpacity) = kept;
        }

        [Fact]
        public void AstronomyPlacesStarsInTheHorizonFrame()
        {
            Vector3 zenith = Astronomy.ToHorizon(100f, 54f, 54f, 100f);
            Assert.Equal(90f, Astronomy.AltitudeDeg(zenith), 1);
            Vector3 pole = Astronomy.ToHorizon(37.95f, 90f, 54f, 123f);
            Assert.Equal(54f, Astronomy.AltitudeDeg(pole), 1);
            Assert.Equal(0f, Astronomy.HeadingDeg(pole), 1);
            Assert.Equal(90f, Astronomy.HeadingDeg(new Vector3(1f, 0f, 0f)), 3);
            Assert.Equal(270f, Astronomy.HeadingDeg(new Vector3(-1f, 0f, 0f)), 3);
            Assert.Equal(0f, Astronomy.Extinction(-1f));
            Assert.InRange(Astronomy.Extinction(30f), 0.75f, 0.82f);
            Assert.Equal(0f, Astronomy.SunRightAscensionDeg(80f), 1);
        }

        [Fact]
        public void HeadingsAndTiersFollowTheirTables()
        {
            Assert.Equal("north", CompassHud.CardinalName(350f));
            Assert.Equal("east", CompassHud.CardinalName(100f));
            Assert.Equal(2, BossAltars.TierFor(Heightmap.Biome.Meadows));
            Assert.Equal(9, BossAltars.TierFor(Heightmap.Biome.DeepNorth));
            Assert.Equal(0, BossAltars.TierFor(Heightmap.Biome.Ocean));
        }
    }
}
