// The start: loads the mod as the loader does, starts the world, then reads what the player does
// from standard input, one line at a time, until its end or /quit.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

static class Program
{
    /// <summary>
    /// Parses with the invariant culture, so "2.5" reads as two and a half on any machine; text
    /// that is not a number throws FormatException, which the loop reports as "Bad number".
    /// </summary>
    static float F(string s) => float.Parse(s, CultureInfo.InvariantCulture);

    static void Print(IEnumerable<string> lines)
    {
        foreach (string line in lines) System.Console.WriteLine(line);
    }

    static void Main(string[] args)
    {
        // The plug-ins are added first, so their Awake has run before GameWorld.Start creates any
        // game object.
        BepInEx.Bootstrap.Chainloader.LoadPlugins(typeof(StarNav.StarNavPlugin).Assembly);
        GameWorld.Start(args.Contains("-console"));
        string line;
        while ((line = System.Console.ReadLine()) != null)
        {
            line = line.Trim();
            if (line.Length == 0) continue;
            System.Console.WriteLine("> " + line);
            // Text without a leading slash is typed into the in-game console rather than handled
            // here.
            if (!line.StartsWith("/")) { GameWorld.Type(line); continue; }
            // Empty entries are dropped, so "/goto  5   7" still gives three parts; a[0] always
            // exists because the line starts with a slash.
            string[] a = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            try
            {
                switch (a[0])
                {
                    case "/quit": return;
                    case "/wait": GameWorld.Wait(F(a[1])); break;
                    case "/goto": GameWorld.Goto(F(a[1]), F(a[2])); break;
                    case "/look": GameWorld.Look(F(a[1]), a.Length > 2 ? F(a[2]) : 0f); break;
                    case "/weather": GameWorld.Weather(a[1]); break;
                    case "/give": GameWorld.Give(a[1], a.Length > 2 ? int.Parse(a[2]) : 1); break;
                    case "/inventory": Print(GameWorld.ListInventory()); break;
                    case "/craft": GameWorld.Craft(a[1]); break;
                    case "/upgrade": GameWorld.Upgrade(a[1]); break;
                    case "/use": GameWorld.Use(a[1]); break;
                    case "/equip": GameWorld.Equip(a[1]); break;
                    case "/hammer": Print(GameWorld.HammerMenu()); break;
                    // The rest is joined back with single spaces so shown names with spaces work;
                    // with no argument the name is empty.
                    case "/hover": System.Console.WriteLine(GameWorld.Hover(string.Join(" ", a.Skip(1)))); break;
                    case "/build":
                        // Coordinates are used only when both are given; "/build wood_pole2 5" has
                        // three parts, so the piece goes ahead of the player.
                        if (a.Length > 3) GameWorld.Build(a[1], F(a[2]), F(a[3]));
                        else GameWorld.Build(a[1]);
                        break;
                    case "/remove": GameWorld.Remove(); break;
                    case "/spawn": GameWorld.Spawn(a[1], F(a[2]), F(a[3])); break;
                    case "/vegvisir": GameWorld.Vegvisir(F(a[1]), F(a[2])); break;
                    case "/relog": GameWorld.Relog(); break;
                    case "/screen": Print(GameWorld.Screen()); break;
                    case "/scene": Print(GameWorld.Scene(a.Length > 1 ? a[1] : null)); break;
                    default: System.Console.WriteLine("Unknown: " + a[0]); break;
                }
            }
            catch (IndexOutOfRangeException) { System.Console.WriteLine("Missing argument"); }
            catch (FormatException) { System.Console.WriteLine("Bad number"); }
        }
    }
}
