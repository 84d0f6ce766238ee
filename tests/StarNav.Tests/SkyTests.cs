/*
 * Each test runs the example program with the star sky on or off and reads back starnav reports,
 * /scene listings of objects with their colours, and /screen dumps of drawn labels. Compass crafts
 * a compass and raises it so star names appear on screen. Colour and SiriusAlpha pull numbers out
 * of that text for comparison.
 */
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace StarNav.Tests
{
    // The star sky, its state, its diagnostics and the world tree.
    public class SkyTests
    {
        private static readonly string[] Compass = { "/give Bronze 1", "/give FineWood 2", "/craft StarNav_Compass", "/use StarNav_Compass" };

        [Fact]
        public void DiagnosticsReportAndChangeTheStarMaterials()
        {
            string output = Session.Run(Session.Sky, out string folder, "starnav sky", "starnav queue 3100", "starnav shader Legacy Shaders/Particles/Additive",
                "starnav sky", "starnav shader Nope/None", "starnav size 2", "starnav bright 3", "starnav force",
                "starnav test", "starnav matrix", "starnav test4", "/scene StarNav_Sky/", "starnav matrix", "starnav matrix2", "starnav test", "/wait 1",
                "/scene StarNav_Sky/", "starnav test2", "starnav test2", "starnav test5");
            // Before any change the star material uses Sprites/Default at queue 2900; the queue
            // and shader changes show in the next sky report, and an unknown shader falls back to
            // Sprites/Default.
            Assert.Contains("mat=Sprites/Default queue=2900", output);
            Assert.Contains("mat=Legacy Shaders/Particles/Additive queue=3100", output);
            Assert.Contains("Shader 'Nope/None' not found, using 'Sprites/Default'", output);
            // Splits at each StarNav_Sky listing, drops the text before the first, and keeps each
            // listing up to the next prompt.
            string[] scenes = output.Split("> /scene StarNav_Sky/").Skip(1).Select(s => s.Substring(0, s.IndexOf("\n>"))).ToArray();
            // The first listing follows test, matrix and test4: one magenta test quad, four Matrix
            // A to D objects and 30 TestSingle objects.
            Assert.Single(Regex.Matches(scenes[0], @"/TestQuad at .* colour \(1\.00, 0\.00, 1\.00, 1\.00\)"));
            Assert.Equal(4, Regex.Matches(scenes[0], "/Matrix[A-D]_").Count);
            Assert.Equal(30, Regex.Matches(scenes[0], "/Celestial/TestSingle").Count);
            // The second follows matrix, matrix2 and test again: the quad and Matrix objects are
            // gone, so those commands toggle, and matrix2 adds four M2_ objects.
            Assert.DoesNotContain("TestQuad", scenes[1]);
            Assert.DoesNotContain("/Matrix", scenes[1]);
            Assert.Equal(4, Regex.Matches(scenes[1], "/M2_").Count);
            // test2 typed twice first adds and then removes the test fans.
            Assert.Contains("test fans added (rotating layer", output);
            Assert.Contains("test fans removed", output);
            Assert.Contains("rot quad added at Sirius' position (cyan)", output);
            string config = Session.Config(folder);
            Assert.Contains("StarSize = 2", config);
            Assert.Contains("StarBrightness = 3", config);
            Assert.Contains("ForceAlwaysVisible = true", config);
        }

        [Fact]
        public void SkyStateFollowsNightFogCloudsAndRain()
        {
            string output = Session.Run(Session.Sky, "starnav tod 0", "/wait 2", "starnav info", "/weather Misty", "/wait 2", "starnav info",
                "/weather Rain", "/wait 2", "starnav info", "/weather Clear", "starnav tod 0.5", "/wait 2", "starnav info");
            // Only the four starnav info reports have lines beginning "night ".
            string[] state = output.Split('\n').Where(l => l.StartsWith("night ")).ToArray();
            Assert.Equal(4, state.Length);
            Assert.Matches(@"^night 1\.00  day 0\.00  fog 0\.0100  clouds [0-9.]+  wet False  -> visibility 1\.00", state[0]);
            // Misty fog at 0.06 and rain each bring visibility to 0, as does noon.
            Assert.Matches(@"fog 0\.0600 .* -> visibility 0\.00", state[1]);
            Assert.Matches(@"wet True  -> visibility 0\.00", state[2]);
            Assert.Matches(@"^night 0\.00  day 1\.00 .* -> visibility 0\.00", state[3]);
        }

        [Fact]
        public void YggdrasilIsDimmedOrHiddenAndDimmedAgainAfterARelog()
        {
            string keep = Session.Run(null, "/wait 2", "/scene Yggdrasil");
            // The dimmed colour is checked in both listings, before and after /relog, so the
            // dimming must be applied again when the world reloads.
            string dim = Session.Run("[2 - World]\nYggdrasil = Dim\nYggdrasilDimAmount = 0.5\n", "/wait 2", "/scene Yggdrasil", "/relog", "/wait 2", "/scene Yggdrasil");
            string hide = Session.Run("[2 - World]\nYggdrasil = Hide\n", "/wait 2", "/scene Yggdrasil");
            float[] full = Colour(keep).Single();
            float[][] dimmed = Colour(dim);
            Assert.Equal(2, dimmed.Length);
            foreach (float[] c in dimmed)
                for (int i = 0; i < 3; i++)
                    Assert.Equal(full[i] * 0.5f, c[i], 2);
            // Hidden, Yggdrasil is absent from the listing.
            Assert.Empty(Colour(hide));
        }

        [Fact]
        public void TheStarSkyTurnsFadesAndKeepsNavigationStarsByDay()
        {
            string output = Session.Run(Session.Sky, Compass.Concat(new[] { "starnav tod 0", "/look 170.7 18.9", "/wait 1", "/screen",
                "starnav tod 0.1", "/wait 1", "/screen", "/look 206.8 15.7", "/wait 1", "/screen", "starnav tod 0", "starnav lines", "/wait 1", "/scene Stars", "/scene Constellations",
                "/weather Misty", "/wait 2", "/scene Constellations" }).ToArray());
            Assert.Contains("Star field built: 1627 bright + 3417 faint stars (93 always-visible navigation stars)", output);
            string[] screens = output.Split("> /screen").Skip(1).ToArray();
            // At midnight, aiming at 170.7° and 18.9° up labels Sirius; a tenth of a day later the
            // sky has turned away from that aim.
            Assert.Contains("label \"✦ Sirius\"", screens[0]);
            Assert.DoesNotContain("Sirius", screens[1]);
            // Aiming at 206.8° and 15.7° up gives the rounded altitude, 16°, and the 16-point
            // heading whose sector, 191.25° to 213.75°, holds 206.8°.
            Assert.Contains("label \"16° up, toward south-southwest\"", screens[2]);
            Assert.Contains("StarNav_Sky/Celestial/Stars_Bright_0", output);
            Assert.Contains("StarNav_Sky/Celestial/Stars_Faint_0", output);
            // The lines' colour with alpha 0.12 appears in only one of the two listings, so the
            // lines change once Misty fog sets in.
            Assert.Single(Regex.Matches(output, @"Celestial/Constellations at .* colour \(0\.55, 0\.70, 1\.00, 0\.12\)"));

            const string summer = Session.Sky + "[9 - Experimental star sky]\nStartDayOfYear = 172\n";
            string day = Session.Run(summer, "starnav tod 0.5", "/wait 2", "starnav sky");
            string none = Session.Run(summer + "AlwaysVisibleMagnitude = -5\n", "starnav tod 0.5", "/wait 2", "starnav sky");
            // At noon Sirius, as a navigation star, keeps some alpha. With AlwaysVisibleMagnitude
            // -5 no star qualifies, so Sirius fades to 0.
            Assert.InRange(SiriusAlpha(day), 0.3f, 1f);
            Assert.Equal(0f, SiriusAlpha(none));
        }

        // The first bright star, Sirius, as `starnav sky` reports it.
        private static float SiriusAlpha(string output) => float.Parse(
            Regex.Match(output, @"Stars_Bright_0 .* color0=RGBA\([0-9.]+, [0-9.]+, [0-9.]+, ([0-9.]+)\)").Groups[1].Value, CultureInfo.InvariantCulture);

        /// <summary>
        /// The leading \n keeps only lines that begin with Yggdrasil; each match yields red, green,
        /// blue and alpha as floats.
        /// </summary>
        private static float[][] Colour(string output) => Regex.Matches(output, @"\nYggdrasil at .* colour \(([0-9.]+), ([0-9.]+), ([0-9.]+), ([0-9.]+)\)")
            .Select(m => Enumerable.Range(1, 4).Select(i => float.Parse(m.Groups[i].Value, CultureInfo.InvariantCulture)).ToArray()).ToArray();
    }
}
