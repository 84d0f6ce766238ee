/*
 * Each test feeds a script of console lines to the example program through Session.Run, then
 * searches the printed text for the messages, inventory lines and screen drawings it expects.
 * Craft holds the lines that make one compass, and With puts them ahead of a test's own lines, so
 * most runs start with a compass at quality 1. Between cuts out what was printed between two typed
 * commands, so an assertion sees only that stretch. Rotation reads the angle a screen dump gives a
 * texture.
 */
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace StarNav.Tests
{
    // The compass: crafting, attunement, the raised view, the strip, star names, the halo, altars.
    public class CompassTests
    {
        private static readonly string[] Craft = { "/give Bronze 1", "/give FineWood 2", "/craft StarNav_Compass" };

        private static string[] With(params string[] lines) => Craft.Concat(lines).ToArray();

        [Fact]
        public void CraftedAtTheWorkbenchFromTheRecipeOrTwoBronze()
        {
            string output = Session.Run(null, With("/inventory"));
            Assert.Contains("Crafted Compass (1)", output);
            Assert.Contains("StarNav_Compass (Compass) x1 quality 1", output);
            // Crafting used up the one Bronze and two FineWood that were given.
            Assert.DoesNotContain("Bronze (Bronze)", output);
            Assert.DoesNotContain("FineWood (Fine wood)", output);

            // An unknown item in the configured recipe is reported and the recipe falls back to
            // Bronze: of the three given, one is left, so the fallback takes two.
            string fallback = Session.Run("[3 - Compass]\nRecipe = NoSuchItem:3\n", "/give Bronze 3", "/craft StarNav_Compass", "/inventory");
            Assert.Contains("Compass recipe: unknown item 'NoSuchItem'", fallback);
            Assert.Contains("Bronze (Bronze) x1 quality 1", fallback);
        }

        [Fact]
        public void AttunementTakesEachTiersMaterialsUpToQualityNine()
        {
            string output = Session.Run(null, With("/give Flint 5", "/give Resin 5", "/give Bronze 1",
                "/upgrade StarNav_Compass", "/inventory", "/upgrade StarNav_Compass", "/inventory"));
            // The number in the message matches the compass's new quality, here 2 after the first
            // upgrade.
            Assert.Contains("Crafted Compass (2)", output);
            string first = Between(output, "> /inventory", "> /upgrade");
            Assert.Contains("StarNav_Compass (Compass) x1 quality 2", first);
            // Crafting left no Bronze, so this x1 is the Bronze given before the upgrade: tier 2
            // takes the Flint and Resin but not the Bronze.
            Assert.Contains("Bronze (Bronze) x1", first);
            Assert.DoesNotContain("Flint", first);
            Assert.DoesNotContain("Resin", first);
            // The second upgrade, to quality 3, lacks its materials and leaves the Bronze in
            // place.
            Assert.Contains("Missing requirements", output);
            Assert.Contains("Bronze (Bronze) x1", output.Substring(output.LastIndexOf("> /inventory")));

            // With free building on, nine upgrades are tried from quality 1: eight reach quality
            // 9, and the ninth must not give a tenth level.
            string free = Session.Run(Session.Debug, With(new[] { "starnav free" }
                .Concat(Enumerable.Repeat("/upgrade StarNav_Compass", 9)).Concat(new[] { "/inventory" }).ToArray()));
            Assert.Contains("Crafted Compass (9)", free);
            Assert.Contains("StarNav_Compass (Compass) x1 quality 9", free);
            Assert.DoesNotContain("Crafted Compass (10)", free);
        }

        [Fact]
        public void RaisedFromTheHotbarTheNeedleSettlesOnTheHeading()
        {
            string output = Session.Run(null, With("/use StarNav_Compass", "/look 90", "/wait 4", "/screen", "/inventory",
                "/use StarNav_Compass", "/wait 1", "/screen"));
            string raised = Between(output, "> /screen", "> /inventory");
            Assert.Contains("texture StarNav.compass_face.png", raised);
            // Facing east (90°) after the needle has had four seconds to settle, its drawn
            // rotation is the negative of the heading, within five degrees.
            Assert.InRange(Rotation(raised, "compass_needle"), -95f, -85f);
            Assert.Matches(@"StarNav_Compass \(Compass\) x1 quality 1 \[hotbar \d, marked\]", output);
            // A second /use lowers the compass, so the last screen holds no face.
            Assert.DoesNotContain("compass_face", output.Substring(output.LastIndexOf("> /screen")));

            // With RaisedSeconds = 1 the compass lowers itself, so two seconds later the face is
            // gone without another /use.
            string timed = Session.Run("[3 - Compass]\nRaisedSeconds = 1\n", With("/use StarNav_Compass", "/wait 2", "/screen"));
            Assert.DoesNotContain("compass_face", timed.Substring(timed.LastIndexOf("> /screen")));
        }

        [Fact]
        public void TheStripShowsWhileWornAndHudStripOffTakesItOff()
        {
            string output = Session.Run("[3 - Compass]\nHudStrip = true\n", With("/equip StarNav_Compass", "/look 90", "/wait 1",
                "/screen", "starnav hud", "/wait 2", "/inventory"));
            string strip = Between(output, "> /screen", "> starnav hud");
            Assert.Contains("label \"E\"", strip);
            Assert.Contains("label \"NE\"", strip);
            // Turning strip mode off with starnav hud is expected to unequip the compass, so the
            // last inventory no longer marks it equipped.
            Assert.DoesNotContain("equipped", output.Substring(output.LastIndexOf("> /inventory")));
        }

        [Fact]
        public void NamesTheStarUnderTheAimAtNight()
        {
            // At midnight (tod 0), aiming due north at 54° up names Polaris; 54° is the pole's
            // altitude in RuleTests.
            string output = Session.Run(Session.Sky, With("starnav tod 0", "/use StarNav_Compass", "/look 0 54", "/wait 1", "/screen"));
            Assert.Contains("label \"✦ Polaris\"", output);
            Assert.Contains("label \"the Pole Star — true north\"", output);

            string day = Session.Run(Session.Sky, With("starnav tod 0.5", "/use StarNav_Compass", "/look 0 54", "/wait 1", "/screen"));
            Assert.DoesNotContain("Polaris", day);
        }

        [Fact]
        public void TheHaloPointsToTheKnownAltarOnAnAttunedCompass()
        {
            // The altar is learnt at (500, 0), east of the start, and a tier 2 upgrade attunes the
            // compass before it is raised.
            string[] attuned = With("/vegvisir 500 0", "/give Flint 5", "/give Resin 5", "/upgrade StarNav_Compass",
                "/use StarNav_Compass", "/wait 2", "/screen", "/look 90", "/wait 2", "/screen");
            string output = Session.Run(null, attuned);
            string north = Between(output, "> /screen", "> /look");
            // The first screen is drawn before /look, at heading 0, so the lobe sits near +90°,
            // the altar's bearing. After facing east it sits near 0°, which is the bearing less
            // the heading.
            Assert.InRange(Rotation(north, "compass_halo_lobe"), 80f, 100f);
            Assert.InRange(Rotation(output.Substring(output.LastIndexOf("> /screen")) + "\n", "compass_halo_lobe"), -10f, 10f);

            // At quality 1 the compass is not attuned, so its face is drawn without a halo.
            string plain = Session.Run(null, With("/vegvisir 500 0", "/use StarNav_Compass", "/wait 2", "/screen"));
            Assert.Contains("compass_face", plain);
            Assert.DoesNotContain("compass_halo_lobe", plain);
        }

        [Fact]
        public void AltarsAreLearntByVisitAndVegvisirAndKeptWithTheCharacter()
        {
            // Stopping at (470, 0), 30 m from the Meadows altar, records it by visit, and
            // /vegvisir records the Swamp altar. Both are still listed after /relog.
            string output = Session.Run(null, "/goto 470 0", "/wait 4", "/vegvisir 2500 0", "/relog", "/wait 1", "starnav altars");
            Assert.Contains("Boss altar recorded in Meadows at (500, 0) via visit", output);
            Assert.Contains("Boss altar recorded in Swamp at (2500, 0) via vegvisir", output);
            string after = output.Substring(output.IndexOf("> starnav altars"));
            Assert.Contains("Meadows altar at (500, 0)", after);
            Assert.Contains("Swamp altar at (2500, 0)", after);

            // At (420, 0), 80 m away, the visit records nothing, and two /vegvisir calls for one
            // altar record and list it only once.
            string far = Session.Run(null, "/goto 420 0", "/wait 4", "starnav altars", "/vegvisir 500 0", "/vegvisir 500 0", "starnav altars");
            Assert.Contains("No boss altars known to this character yet.", far);
            Assert.Single(Regex.Matches(far, "Boss altar recorded"));
            Assert.Single(Regex.Matches(far, "Meadows altar at"));
        }

        /// <summary>
        /// Takes text from the first occurrence of from up to, but not including, the next
        /// occurrence of to after it. If to never follows, IndexOf gives -1 and Substring gets a
        /// negative length and throws, which fails the test.
        /// </summary>
        private static string Between(string text, string from, string to)
        {
            int start = text.IndexOf(from);
            return text.Substring(start, text.IndexOf(to, start + from.Length) - start);
        }

        // The rotation of the first drawing of the texture, 0 when it carries none.
        private static float Rotation(string screen, string texture)
        {
            // First throws when no line names the texture, so a missing drawing fails the test
            // instead of reading as 0. The number is parsed with the invariant culture, so the dot
            // is the decimal separator on any machine.
            string line = screen.Split('\n').First(l => l.Contains(texture));
            Match m = Regex.Match(line, @" rot (-?[0-9.]+)");
            return m.Success ? float.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture) : 0f;
        }
    }
}
