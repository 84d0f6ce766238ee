/*
 * Loads star records and constellation polylines from two embedded CSV resources into static
 * lists. PreloadAsync can start the load on one background thread; the Stars and Lines getters
 * wait for that thread and load synchronously if nothing is loaded yet. Load fills local lists and
 * publishes them only at the end, so readers see either null or a finished list.
 */
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Threading;
using UnityEngine;

namespace StarNav
{
// Star and constellation data from embedded CSV resources, loaded once (optionally in the background).
public static class StarCatalog
{
    /// <summary>
    /// Guards the check and start of the preload thread.
    /// </summary>
    private static readonly object s_lock = new object();
    private static List<StarRecord> s_stars;
    private static List<ConstellationLine> s_lines;
    private static Thread s_thread;

    public static void PreloadAsync()
    {
        lock (s_lock)
        {
            // s_thread stays set after the thread finishes, so a preload is started at most once.
            if (s_stars != null || s_thread != null)
            {
                return;
            }
            s_thread = new Thread(() =>
            {
                try
                {
                    Load();
                }
                catch (System.Exception e)
                {
                    StarNavPlugin.Log.LogError("Catalog preload failed: " + e);
                }
            })
            {
                IsBackground = true,
                Name = "StarNav catalog"
            };
            s_thread.Start();
        }
    }

    private static void EnsureLoaded()
    {
        Thread thread;
        lock (s_lock)
        {
            thread = s_thread;
        }
        // Waits for a running preload; if it left s_stars unset, the caller loads on its own
        // thread.
        if (thread != null && thread.IsAlive)
        {
            thread.Join();
        }
        if (s_stars == null)
        {
            Load();
        }
    }

    public static IReadOnlyList<StarRecord> Stars
    {
        get
        {
            EnsureLoaded();
            return s_stars;
        }
    }

    public static IReadOnlyList<ConstellationLine> Lines
    {
        get
        {
            EnsureLoaded();
            return s_lines;
        }
    }

    /// <summary>
    /// Any parse error aborts the rest of the load, but the catch still publishes whatever was
    /// parsed up to that point.
    /// </summary>
    private static void Load()
    {
        List<StarRecord> stars = new List<StarRecord>(16000);
        List<ConstellationLine> lines = new List<ConstellationLine>(160);
        CultureInfo inv = CultureInfo.InvariantCulture;
        try
        {
            // hip,ra,dec,mag,bv[,name]
            foreach (string line in ReadResourceLines("StarNav.stars.csv"))
            {
                if (line.Length == 0 || line[0] == '#')
                {
                    continue;
                }
                string[] f = line.Split(',');
                // Lines with fewer than five fields are skipped; a sixth field, when present, is
                // the trimmed name.
                if (f.Length < 5)
                {
                    continue;
                }
                stars.Add(new StarRecord
                {
                    Hip = int.Parse(f[0], inv),
                    RaDeg = float.Parse(f[1], inv),
                    DecDeg = float.Parse(f[2], inv),
                    Mag = float.Parse(f[3], inv),
                    BV = float.Parse(f[4], inv),
                    Name = f.Length > 5 ? f[5].Trim() : string.Empty
                });
            }
            // id;ra,dec ra,dec ...
            foreach (string line in ReadResourceLines("StarNav.constellations.csv"))
            {
                if (line.Length == 0 || line[0] == '#')
                {
                    continue;
                }
                int sep = line.IndexOf(';');
                if (sep < 0)
                {
                    continue;
                }
                string id = line.Substring(0, sep);
                // "X;10,20 30,40" gives id "X" and two points; repeated spaces are dropped.
                string[] pairs = line.Substring(sep + 1).Split(new[] { ' ' }, System.StringSplitOptions.RemoveEmptyEntries);
                Vector2[] points = new Vector2[pairs.Length];
                for (int i = 0; i < pairs.Length; i++)
                {
                    string[] xy = pairs[i].Split(',');
                    points[i] = new Vector2(float.Parse(xy[0], inv), float.Parse(xy[1], inv));
                }
                lines.Add(new ConstellationLine { Id = id, Points = points });
            }
            StarNavPlugin.Log.LogInfo(string.Format("Star catalog loaded: {0} stars, {1} constellation lines", stars.Count, lines.Count));
        }
        catch (System.Exception e)
        {
            StarNavPlugin.Log.LogError("Failed to load star catalog: " + e);
        }
        // Lines are published before stars because EnsureLoaded tests only s_stars to decide
        // whether loading is done.
        s_lines = lines;
        s_stars = stars;
    }

    /// <summary>
    /// As an iterator, the stream is opened, and the missing-resource exception thrown, only when
    /// enumeration starts inside Load's try.
    /// </summary>
    private static IEnumerable<string> ReadResourceLines(string name)
    {
        Assembly asm = Assembly.GetExecutingAssembly();
        using (Stream s = asm.GetManifestResourceStream(name))
        {
            if (s == null)
            {
                throw new FileNotFoundException("Missing embedded resource " + name);
            }
            using (StreamReader reader = new StreamReader(s))
            {
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    yield return line;
                }
            }
        }
    }
}
}
