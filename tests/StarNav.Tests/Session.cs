/*
 * Runs the example program as a separate dotnet process in a fresh temporary folder for each run.
 * It writes any given config text under BepInEx/config first, feeds the lines on standard input
 * followed by /quit, and returns everything printed to standard output. Sky and Debug are config
 * texts that turn on the star sky with developer commands, or developer commands alone.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;

namespace StarNav.Tests
{
    // Runs the start (example/) in a new working folder, as a user does: the config file written
    // first, the lines typed on standard input; returns everything it printed.
    public static class Session
    {
        /// <summary>
        /// The name of the folder above the test's own output folder picks the matching bin
        /// subfolder of the example build.
        /// </summary>
        private static readonly string s_example = Path.Combine(FindRoot(), "example", "bin",
            new DirectoryInfo(AppContext.BaseDirectory).Parent.Name, "net10.0", "example.dll");

        private static string FindRoot()
        {
            var dir = new DirectoryInfo(AppContext.BaseDirectory);
            while (!File.Exists(Path.Combine(dir.FullName, "StarNav.sln"))) dir = dir.Parent;
            return dir.FullName;
        }

        public static string Run(string config, params string[] lines) => Run(config, true, out _, lines);

        // folder: this run's working folder, with its BepInEx/config.
        public static string Run(string config, out string folder, params string[] lines) => Run(config, true, out folder, lines);

        public static string Run(string config, bool console, out string folder, params string[] lines)
        {
            // A new GUID folder for each run, so no run sees another run's config or saved state.
            folder = Path.Combine(Path.GetTempPath(), "starnav-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(folder, "BepInEx", "config"));
            // With null config, no config file exists when the program starts.
            if (config != null)
                File.WriteAllText(Path.Combine(folder, "BepInEx", "config", "author.starnav.cfg"), config);
            var start = new ProcessStartInfo("dotnet")
            {
                WorkingDirectory = folder,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                UseShellExecute = false,
            };
            start.ArgumentList.Add(s_example);
            if (console) start.ArgumentList.Add("-console");
            using (Process process = Process.Start(start))
            {
                // The appended /quit makes the program exit, and closing standard input ends the
                // input. Output is read to its end before WaitForExit, so a full output pipe
                // cannot stall the child while the test waits.
                process.StandardInput.Write(string.Join("\n", lines.Concat(new[] { "/quit" })) + "\n");
                process.StandardInput.Close();
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return output;
            }
        }

        // The config file that a run's working folder holds after it.
        public static string Config(string folder) =>
            File.ReadAllText(Path.Combine(folder, "BepInEx", "config", "author.starnav.cfg"));

        public const string Sky = "[1 - General]\nStarSky = true\nDebugCommands = true\n";
        public const string Debug = "[1 - General]\nDebugCommands = true\n";
    }
}
