/*
 * Each test types starnav subcommands through Session.Run and checks the replies. Runs use the
 * Debug or Sky config where developer or sky commands would otherwise refuse. Count tallies a
 * reply so a test can check that every one of several commands gave it.
 */
using Xunit;

namespace StarNav.Tests
{
    // The starnav console command, typed as a player types it.
    public class ConsoleTests
    {
        [Fact]
        public void InfoReportsTheStatus()
        {
            string output = Session.Run(null, "starnav", "starnav info");
            // Bare starnav and starnav info both print the status header, so it appears twice;
            // with no config the sky is off.
            Assert.Equal(2, Count(output, "StarNav 1.3.0  star sky off"));
            Assert.Contains("-> visibility 0.00", output);
            Assert.Contains("Compass equipped: False", output);
        }

        [Fact]
        public void AltarsListsWhatTheCharacterKnows()
        {
            string output = Session.Run(null, "starnav altars", "/vegvisir 1500 0", "starnav altars");
            Assert.Contains("No boss altars known to this character yet.", output);
            Assert.Contains("Black Forest altar at (1500, 0)", output);
        }

        [Fact]
        public void VitiListsTheLitBeacons()
        {
            // A Viti built at the start with free building is listed 2 m north at (0, 2).
            string output = Session.Run(Session.Debug, "starnav viti", "starnav free", "/build StarNav_Viti_1", "/wait 1", "starnav viti");
            Assert.Contains("No Viti lit in this world.", output);
            Assert.Contains("Viti (Meadows) 2 m toward north at (0, 2)", output);
        }

        [Fact]
        public void HudTogglesTheStripModeAndSavesIt()
        {
            // No config is written first, so the toggle turns strip mode on and the program writes
            // HudStrip = true into the config file in the run's folder.
            string output = Session.Run(null, out string folder, "starnav hud");
            Assert.Contains("Compass HUD strip mode: on (wear it in the utility slot)", output);
            Assert.Contains("HudStrip = true", Session.Config(folder));
        }

        [Fact]
        public void TodFixesAndReleasesTheTimeOfDay()
        {
            string output = Session.Run(Session.Sky, "starnav tod 0.9", "/wait 1", "starnav time", "starnav tod off");
            Assert.Contains("Time of day fixed at 0.90", output);
            Assert.Contains("fraction 0.900", output);
            Assert.Contains("Time of day: back to world clock", output);
        }

        [Fact]
        public void LinesToggleWithTheSkyAndRefuseWithoutIt()
        {
            Assert.Contains("Constellation lines: on", Session.Run(Session.Sky, out string folder, "starnav lines"));
            Assert.Contains("ShowConstellationLines = true", Session.Config(folder));
            // With the sky off but debug on, lines, time and sky each give the sky-off reply,
            // hence three.
            string off = Session.Run(Session.Debug, "starnav lines", "starnav time", "starnav sky");
            Assert.Equal(3, Count(off, "The star sky is off (StarSky=false in the config)."));
            // With the sky on but debug off, sky, items and free are each refused as developer
            // commands.
            string noDebug = Session.Run("[1 - General]\nStarSky = true\n", "starnav sky", "starnav items", "starnav free");
            Assert.Equal(3, Count(noDebug, "Developer command; set DebugCommands=true in the config to enable."));
        }

        [Fact]
        public void ItemsAndPiecesListByFilter()
        {
            string output = Session.Run(Session.Debug, "starnav items bron", "starnav pieces viti_5");
            // The filter ignores case, and "bron" gives the single line Bronze before the next
            // prompt.
            Assert.Contains("> starnav items bron\nBronze\n>", output);
            Assert.Contains("> starnav pieces viti_5\nStarNav_Viti_512\n", output);
        }

        [Fact]
        public void WhereFindsTheBossLocationsAndTeachesTheCompass()
        {
            // where lists each boss location with its distance, direction and biome, and marks
            // them known, so the altars command that follows lists even the Ashlands altar at
            // (6500, 0).
            string output = Session.Run(Session.Debug, "starnav where", "starnav altars");
            Assert.Contains("Eikthyrnir: 500 m toward east at (500, 0)  [Meadows]", output);
            Assert.Contains("(debug) these altars are now known to the compass.", output);
            Assert.Contains("Ashlands altar at (6500, 0)", output);
        }

        [Fact]
        public void FreeBuildsVitisAndUpgradesWithoutCost()
        {
            string output = Session.Run(Session.Debug, "/give Bronze 1", "/give FineWood 2", "/craft StarNav_Compass",
                "starnav free", "/upgrade StarNav_Compass", "/build StarNav_Viti_1", "/inventory");
            Assert.Contains("Free build of StarNav things (Viti, compass upgrades): ON", output);
            Assert.Contains("StarNav_Compass (Compass) x1 quality 2", output);
            Assert.Contains("Placed Viti (Meadows)", output);
        }

        [Fact]
        public void LookPinsTheLookOfAutomaticVitisThatStartAfterwards()
        {
            // The Viti spawned at z 5 before the look is pinned keeps Variant_1. The one spawned
            // at z 9 afterwards takes Variant_512, the Mistlands look.
            string output = Session.Run(Session.Debug, "/spawn StarNav_Viti 0 5", "starnav look mist", "/spawn StarNav_Viti 0 9", "/wait 1", "/scene Part_piece_groundtorch");
            Assert.Contains("(debug) Viti look: Mistlands (for Vitis placed from now on)", output);
            Assert.Contains("Variant_1/Part_piece_groundtorch at (0.0, 0.9, 5.0)", output);
            Assert.Contains("Variant_512/Part_piece_groundtorch at (0.0, 0.9, 9.0)", output);
        }

        /// <summary>
        /// Moves one character past each match, so overlapping matches count too: "aaa" with "aa"
        /// gives 2.
        /// </summary>
        private static int Count(string text, string part)
        {
            int n = 0;
            for (int i = text.IndexOf(part); i >= 0; i = text.IndexOf(part, i + 1)) n++;
            return n;
        }
    }
}
