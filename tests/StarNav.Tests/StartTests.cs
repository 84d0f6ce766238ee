/*
 * Checks what a session reports and leaves behind at start: the load line, the config sections
 * written to disk and the console gate. Each test runs one session through Session.Run with a
 * config text or null. It then searches the printed output or the config file read back from the
 * session's folder.
 */
using Xunit;

namespace StarNav.Tests
{
    public class StartTests
    {
        [Fact]
        public void LoadsAndWritesItsConfigSections()
        {
            string output = Session.Run(null, out string folder);
            Assert.Contains("[Info   : StarNav] StarNav 1.3.0 loaded (compass on, star sky off)", output);
            string config = Session.Config(folder);
            foreach (string section in new[] { "[1 - General]", "[2 - World]", "[3 - Compass]", "[4 - Attunement]", "[5 - Viti]" })
                Assert.Contains(section, config);
            // With no config the star sky is off, so its section is not written; the next test
            // shows the section appears once Session.Sky is given.
            Assert.DoesNotContain("[9 - Experimental star sky]", config);
            Assert.Contains("## Materials to attune the compass to the Meadows (upgrade 1 of 8, quality 2).", config);
        }

        [Fact]
        public void StarSkyInTheConfigBindsTheSkySection()
        {
            string output = Session.Run(Session.Sky, out string folder);
            Assert.Contains("StarNav 1.3.0 loaded (compass on, star sky on)", output);
            Assert.Contains("Star field built:", output);
            string config = Session.Config(folder);
            Assert.Contains("[9 - Experimental star sky]", config);
            Assert.Contains("StarSky = true", config);
        }

        [Fact]
        public void ConsoleNeedsTheLaunchOptionOrEnableConsole()
        {
            // Both runs type the same command; only the EnableConsole line in the second config
            // opens the console.
            string closed = Session.Run(null, false, out _, "starnav");
            Assert.Contains("> starnav\n(the console is disabled: start the game with -console)\n", closed);
            string open = Session.Run("[1 - General]\nEnableConsole = true\n", false, out _, "starnav");
            Assert.Contains("StarNav 1.3.0  star sky off", open);
        }
    }
}
