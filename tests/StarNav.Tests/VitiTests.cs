/*
 * Drives sessions with slash commands and starnav console commands, then checks the Viti pieces
 * only through the text the session prints. Each test joins its commands into one run. Some tests
 * cut the output at an /inventory echo so that only that listing is counted. Two helpers parse the
 * printed text: Total sums the stack counts of one prefab, and Alpha reads a beam's last colour
 * component.
 */
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace StarNav.Tests
{
    // The Viti beacons: the hammer, placing, dismantling, the beams.
    public class VitiTests
    {
        [Fact]
        public void TheHammerHoldsEightBiomeVariantsButNotTheAutomaticOne()
        {
            string output = Session.Run(Session.Debug, "/hammer", "starnav pieces StarNav_Viti");
            // Everything before the echo of the pieces command is the hammer listing, so the
            // automatic StarNav_Viti can be absent there yet still appear in the pieces list.
            string hammer = output.Substring(0, output.IndexOf("> starnav pieces"));
            Assert.Equal(8, Regex.Matches(hammer, @"Misc: Viti \(").Count);
            Assert.Contains("Misc: Viti (Meadows) [StarNav_Viti_1] Wood 40, Stone 40 icon Viti icon Meadows", hammer);
            Assert.Contains("Misc: Viti (Deep North) [StarNav_Viti_64] Frostwood 40, Frost core 40", hammer);
            Assert.DoesNotContain("[StarNav_Viti]", hammer);
            Assert.Contains("\nStarNav_Viti\n", output);
        }

        [Fact]
        public void PlacingKeepsToTheBiomeDoublesThePriceAndStopsAtTen()
        {
            // The StarNav_Viti_8 build is refused here, so the RoundLog is kept. Wood goes from
            // 200 to 160 after the first Meadows build at 40. The hover then shows the next price
            // doubled to 80, and the second build leaves 80.
            string output = Session.Run(null, "/give RoundLog 40", "/give SurtlingCore 40", "/build StarNav_Viti_8",
                "/give Wood 200", "/give Stone 200", "/build StarNav_Viti_1", "/hover StarNav_Viti_1", "/build StarNav_Viti_1 3 3", "/inventory");
            Assert.Contains("Can't build that in this biome", output);
            Assert.Contains("Meadows only · 1/10 built", output);
            Assert.Contains("Wood 80 (have 160)", output);
            string left = output.Substring(output.LastIndexOf("> /inventory"));
            Assert.Equal(80, Total(left, "Wood"));
            Assert.Equal(40, Total(left, "RoundLog"));

            // Eleven builds on a grid: i % 5 gives x 0 to 4, and 2 + 2 * (i / 5) gives z 2, then
            // 4, then 6 for i = 10, so the eleventh build is the one refused.
            string[] ten = Enumerable.Range(0, 11).Select(i => $"/build StarNav_Viti_1 {i % 5} {2 + 2 * (i / 5)}").ToArray();
            string limit = Session.Run(Session.Debug, new[] { "starnav free" }.Concat(ten).Concat(new[] { "/wait 1", "starnav viti" }).ToArray());
            Assert.Equal(10, Regex.Matches(limit, "Placed Viti").Count);
            Assert.Contains("Meadows Viti limit reached (10). Dismantle one to build another.", limit);
            Assert.Equal(10, Regex.Matches(limit, @"\nViti \(Meadows\)").Count);
        }

        [Fact]
        public void DismantlingReturnsWhatWasPaidAndDropsTheEntry()
        {
            // 120 of each pays 40 and then 80. The /remove takes the second piece, at 0 2, and the
            // 80 Wood and Stone left show that the 80 paid for it came back.
            string output = Session.Run(null, "/give Wood 120", "/give Stone 120", "/build StarNav_Viti_1 3 3",
                "/build StarNav_Viti_1 0 2", "/remove", "/wait 1", "starnav viti", "/inventory");
            Assert.Contains("Dismantled", output);
            Assert.Contains("Viti (Meadows) 4 m toward northeast", output);
            Assert.DoesNotContain("2 m toward north", output);
            string left = output.Substring(output.LastIndexOf("> /inventory"));
            Assert.Equal(80, Total(left, "Wood"));
            Assert.Equal(80, Total(left, "Stone"));
        }

        [Fact]
        public void RefundsFollowThePaidRecordElseTheCost()
        {
            // The cost text has an empty entry, lower-case wood, an unknown item and an unreadable
            // amount; the inventories show wood:3 read as 3 Wood and Stone:x as 1 Stone.
            string output = Session.Run("[1 - General]\nDebugCommands = true\n[5 - Viti]\nCost = , wood:3,NoSuch:2,Stone:x\n",
                "/spawn StarNav_Viti 0 3", "/wait 1", "/remove", "/inventory", "/spawn StarNav_Viti_1 0 3", "/wait 1", "/remove", "/inventory",
                "starnav free", "/build StarNav_Viti_1", "/remove", "/inventory");
            Assert.Contains("Viti cost: unknown item 'NoSuch'", output);
            string[] inventories = output.Split("> /inventory").Skip(1).ToArray();
            Assert.Equal(3, Total(inventories[0], "Wood"));               // an automatic one without a record: today's cost
            Assert.Equal(1, Total(inventories[0], "Stone"));
            Assert.Equal(4, Total(inventories[1], "Wood"));               // a biome variant without a record: one Wood
            Assert.Equal(4, Total(inventories[2], "Wood"));               // built free: nothing
            Assert.Equal(1, Total(inventories[2], "Stone"));
        }

        [Fact]
        public void BeamsShineByTheirBiomeStrongerAtNightFadingFarAndLightTheRain()
        {
            // Four beam scenes: at time of day 0, at 0.5, then still at 0.5 after /goto 0 1000 and
            // /goto 0 1900; the final /scene Viti prints a fifth beam line along with the cloud
            // scatter and lit rain.
            string output = Session.Run(Session.Debug, "starnav free", "/build StarNav_Viti_1", "starnav tod 0", "/wait 3", "/scene VitiBeam",
                "starnav tod 0.5", "/wait 1", "/scene VitiBeam", "/goto 0 1000", "/scene VitiBeam", "/goto 0 1900", "/scene VitiBeam", "/goto 0 0", "/weather Rain", "/wait 1", "/scene Viti");
            string[] beams = output.Split('\n').Where(l => l.StartsWith("StarNav_VitiBeams/VitiBeam_")).ToArray();
            Assert.Equal(5, beams.Length);
            Assert.Contains("scale (1.04, 400, 1.04) colour (0.94, 0.77, 0.49,", beams[0]);
            Assert.True(Alpha(beams[0]) > Alpha(beams[1]));
            Assert.True(Alpha(beams[2]) > 3 * Alpha(beams[3]));
            Assert.Contains("StarNav_VitiBeams/Viti cloud scatter at (0.0, 149.8, 2.0)", output);
            Assert.Contains("StarNav_VitiBeams/Viti lit rain", output);

            string mist = Session.Run(null, "/spawn StarNav_Viti_512 0 5", "/wait 3", "/scene VitiBeam");
            Assert.Contains("colour (0.65, 0.57, 0.77,", mist);
        }

        /// <summary>
        /// Reads the last number before the closing bracket at the end of a beam line, which is the
        /// fourth colour component.
        /// </summary>
        private static float Alpha(string line) =>
            float.Parse(Regex.Match(line, @", ([0-9.]+)\)$").Groups[1].Value, CultureInfo.InvariantCulture);

        /// <summary>
        /// Adds up the xN count of every line that starts with the prefab name and a bracketed
        /// label, so split stacks are summed and a missing prefab gives 0.
        /// </summary>
        private static int Total(string inventory, string prefab) =>
            Regex.Matches(inventory, "\n" + prefab + @" \([^)]*\) x(\d+)").Sum(m => int.Parse(m.Groups[1].Value));
    }
}
