/*
 * These tests call the plugin's static rules and the running game objects directly in the test
 * process, without starting the example program. They share the "in-process" xunit collection,
 * whose tests xunit does not run in parallel with each other. The tests set static config entries,
 * sky state, global keys and the time of day. The registry test removes its keys in a finally
 * block, and the star-visibility test puts the config entries back at its end.
 */
using System.IO;
using System.Linq;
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
            // The four config entries are saved here and restored at the end, because the test
            // rebinds them to a throwaway ConfigFile and changes their values.
            var kept = (StarNavPlugin.FogClearDensity, StarNavPlugin.FogThickDensity, StarNavPlugin.CloudClearOpacity, StarNavPlugin.CloudOvercastOpacity);
            // A fresh temp path, with saveOnInit false, so nothing is written when the file is
            // created.
            var config = new ConfigFile(Path.Combine(Path.GetTempPath(), "starnav-rules-" + System.Guid.NewGuid() + ".cfg"), false);
            StarNavPlugin.FogClearDensity = config.Bind("s", "FogClear", 0.013f, "");
            StarNavPlugin.FogThickDensity = config.Bind("s", "FogThick", 0.045f, "");
            StarNavPlugin.CloudClearOpacity = config.Bind("s", "CloudClear", 9.5f, "");
            StarNavPlugin.CloudOvercastOpacity = config.Bind("s", "CloudOvercast", 16f, "");
            StarNavPlugin.SkyState.NightInt = 1f;
            StarNavPlugin.SkyState.FogDensity = 0.01f;
            StarNavPlugin.SkyState.CloudOpacity = 5f;
            StarNavPlugin.SkyState.Wet = false;
            // Night 1, fog below the 0.013 clear density, clouds below 9.5 and dry: nothing hides
            // the stars, so visibility is 1.
            Assert.Equal(1f, StarNavPlugin.SkyState.StarVisibility(), 3);

            StarNavPlugin.SkyState.FogDensity = 0.029f;                // halfway to thick fog
            StarNavPlugin.SkyState.CloudOpacity = 12.75f;              // halfway to overcast as well
            StarNavPlugin.SkyState.Wet = true;
            // Fog is (0.029 - 0.013) / (0.045 - 0.013) = 0.5 of the way to thick, and clouds are
            // (12.75 - 9.5) / (16 - 9.5) = 0.5 of the way to overcast. The worse of the two leaves
            // 0.5, and rain multiplies that by 0.35, giving 0.175.
            Assert.Equal(0.5f * 0.35f, StarNavPlugin.SkyState.StarVisibility(), 3);

            StarNavPlugin.SkyState.Wet = false;
            StarNavPlugin.SkyState.FogDensity = 0.05f;                 // thick fog hides all
            Assert.Equal(0f, StarNavPlugin.SkyState.StarVisibility(), 3);

            StarNavPlugin.SkyState.FogDensity = 0.01f;
            StarNavPlugin.CloudOvercastOpacity.Value = 9.5f;           // no span: at least 0.5 wide
            StarNavPlugin.SkyState.CloudOpacity = 9.75f;
            // With clear and overcast both at 9.5, the span counts as 0.5, so clouds of 9.75 are
            // (9.75 - 9.5) / 0.5 = 0.5 of the way and leave 0.5.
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
            // With the first and fourth arguments both 100 and the second and third both 54, the
            // star is expected overhead. With 90 as the second argument it stands 54° up at
            // heading 0.
            Vector3 zenith = Astronomy.ToHorizon(100f, 54f, 54f, 100f);
            Assert.Equal(90f, Astronomy.AltitudeDeg(zenith), 1);
            Vector3 pole = Astronomy.ToHorizon(37.95f, 90f, 54f, 123f);
            Assert.Equal(54f, Astronomy.AltitudeDeg(pole), 1);
            Assert.Equal(0f, Astronomy.HeadingDeg(pole), 1);
            // Headings turn clockwise: +x is east (90°) and -x is west (270°).
            Assert.Equal(90f, Astronomy.HeadingDeg(new Vector3(1f, 0f, 0f)), 3);
            Assert.Equal(270f, Astronomy.HeadingDeg(new Vector3(-1f, 0f, 0f)), 3);
            // Below the horizon a star lets no light through; at 30° up, about 0.75 to 0.82
            // passes.
            Assert.Equal(0f, Astronomy.Extinction(-1f));
            Assert.InRange(Astronomy.Extinction(30f), 0.75f, 0.82f);
            // Day 80 of the year, near the March equinox, puts the sun at right ascension 0.
            Assert.Equal(0f, Astronomy.SunRightAscensionDeg(80f), 1);
        }

        [Fact]
        public void HeadingsAndTiersFollowTheirTables()
        {
            Assert.Equal("north", CompassHud.CardinalName(350f));
            Assert.Equal("east", CompassHud.CardinalName(100f));
            // A Meadows altar counts as tier 2 and Ocean as 0.
            Assert.Equal(2, BossAltars.TierFor(Heightmap.Biome.Meadows));
            Assert.Equal(0, BossAltars.TierFor(Heightmap.Biome.Ocean));
        }

        [Fact]
        public void TheRegistryReadsBothKeyFormsAndSkipsWhatDoesNotParse()
        {
            // KeyFor rounds each coordinate to a whole number and writes a minus sign as m: -7.6
            // gives m8, 30.6 gives 31 and 12.4 gives 12.
            Assert.Equal("starnav_viti_m8_31_12", VitiPiece.KeyFor(new Vector3(-7.6f, 30.6f, 12.4f)));
            // keys[0], keys[2] and keys[3] are written straight as global keys, and keys[1] goes
            // through Register. keys[2] holds a non-number and keys[3] too few numbers, so only
            // two entries are expected back.
            string[] keys = { "starnav_viti_m8_31_12", "starnav_viti_5_0_m3_77_9", "starnav_viti_x_0_0", "starnav_viti_1_2" };
            ZoneSystem.instance.SetGlobalKey(keys[0] + " 1");
            VitiPiece.Register(keys[1], new Vector3(5.25f, 0f, -3.1f), Heightmap.Biome.Mistlands, new Vector3(5.25f, 1.5f, -3.1f));
            ZoneSystem.instance.SetGlobalKey(keys[2] + " 1");
            ZoneSystem.instance.SetGlobalKey(keys[3] + " 1");
            try
            {
                // Only this test's keys are kept, sorted by key. "starnav_viti_5…" sorts before
                // "starnav_viti_m8…", so read[0] is the registered entry and read[1] the old one.
                var read = VitiPiece.ReadRegistry().Where(b => keys.Contains(b.Key)).OrderBy(b => b.Key).ToArray();
                Assert.Equal(2, read.Length);
                Assert.Equal(new Vector3(5.25f, 0f, -3.1f), read[0].Pos);
                Assert.Equal(new Vector3(5.25f, 1.5f, -3.1f), read[0].FlamePos);
                Assert.Equal(Heightmap.Biome.Mistlands, read[0].Biome);
                Assert.Equal(new Vector3(-8f, 31f, 12f), read[1].Pos);          // an old entry: the key's rounded position
                Assert.Equal(Heightmap.Biome.Meadows, read[1].Biome);
                Assert.Equal(read[1].Pos.x, read[1].FlamePos.x);                  // its beam estimated above it
                Assert.True(read[1].FlamePos.y > read[1].Pos.y);
            }
            finally
            {
                // Unregistering in finally removes the keys even when an assertion fails; the
                // check after it confirms none is left.
                foreach (string key in keys) VitiPiece.Unregister(key);
            }
            Assert.DoesNotContain(VitiPiece.ReadRegistry(), b => keys.Contains(b.Key));
        }

        [Fact]
        public void SiderealTimeGainsOneTurnAYearOnTheDay()
        {
            // Each tod change is followed by a step, so the fixed time is in effect before
            // ComputeLst reads it.
            GameWorld.Type("starnav tod 0");
            GameWorld.Step();
            float midnight = StarField.ComputeLst();
            GameWorld.Type("starnav tod 0.25");
            GameWorld.Step();
            float morning = StarField.ComputeLst();
            // A quarter day later the sky has turned 90° plus a quarter of the extra turn a year
            // adds. With DaysPerYear 360, for example, that is 90 × (1 + 1/360) = 90.25°.
            Assert.Equal(90f * (1f + 1f / StarNavPlugin.DaysPerYear.Value), Mathf.Repeat(morning - midnight, 360f), 2);
            // At midnight the sidereal angle is the sun's right ascension on the start day plus
            // 180°, advanced one turn and 1/DaysPerYear of a turn for each elapsed day, and
            // wrapped into 0..360 by Mathf.Repeat.
            float expected = Astronomy.SunRightAscensionDeg(StarNavPlugin.StartDayOfYear.Value) + 180f
                + 360f * EnvMan.instance.GetDay() * (1f + 1f / StarNavPlugin.DaysPerYear.Value);
            Assert.Equal(Mathf.Repeat(expected, 360f), midnight, 1);
            GameWorld.Type("starnav tod 0");
            GameWorld.Step();
        }

        [Fact]
        public void ATierRequirementCountsOnlyAtTheQualityItMakes()
        {
            Recipe recipe = ObjectDB.instance.m_recipes.Single(r => r.name == "Recipe_StarNav_Compass");
            Piece.Requirement bronze = recipe.m_resources[0];
            // The base Bronze counts only when crafting at quality 1 and adds nothing to upgrades.
            Assert.Equal(1, bronze.GetAmount(1));
            Assert.Equal(0, bronze.GetAmount(2));
            Piece.Requirement surtling = recipe.m_resources.Single(r => r.m_resItem.name == "SurtlingCore");
            // SurtlingCore belongs to tier 3, so its two cores are asked for only when upgrading
            // to quality 3.
            Assert.Equal(3, CompassItem.TierRequirements[surtling]);
            Assert.Equal(0, surtling.GetAmount(1));
            Assert.Equal(0, surtling.GetAmount(2));
            Assert.Equal(2, surtling.GetAmount(3));
            Assert.Equal(0, surtling.GetAmount(4));
            // Two base materials plus two for each of eight tiers, qualities 2 to 9, make 18
            // requirements.
            Assert.Equal(2 + 8 * 2, recipe.m_resources.Length);
        }
    }
}
