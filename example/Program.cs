// The start: does the host's part. It boots the stand-in game, loads HiruzenMod.dll as the mod loader does, then
// reads player commands from standard input, one a line, steps the game and prints what each command shows.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Host;
using UnityEngine;

public static class Program
{
    /// <summary>
    /// Reads standard input one line at a time until the input ends or a command returns false. The
    /// exit code is 1 when Game.Exceptions holds any entry, and 0 otherwise.
    /// </summary>
    public static int Main(string[] args)
    {
        // The program's arguments become config entries for Boot. Each one has the form
        // Section:Key=Value and is written into the plug-in's .cfg before the plug-in loads.
        var session = new Session(Console.WriteLine, args);
        string line;
        while ((line = Console.ReadLine()) != null)
            if (!session.Execute(line)) break;
        return Game.Exceptions.Count == 0 ? 0 : 1;
    }
}

/// <summary>One player's session: boots the game once, then runs commands.</summary>
public sealed class Session
{
    readonly Action<string> print;

    public Session(Action<string> print, IEnumerable<string> config)
    {
        this.print = print;
        Game.Output = print;
        Game.Boot(Path.Combine(AppContext.BaseDirectory, "HiruzenMod.dll"), config);
    }

    /// <summary>
    /// Parsing uses the invariant culture, so "1.5" reads the same in every locale. A malformed
    /// number throws FormatException, which Execute reports.
    /// </summary>
    static float N(string s) => float.Parse(s, CultureInfo.InvariantCulture);
    /// <summary>
    /// Reads three words starting at index i as x, y, z. For example, "spawn Beetle 1 0 2" gives
    /// V(w, 2) = (1, 0, 2), and too few words throw IndexOutOfRangeException.
    /// </summary>
    static Vector3 V(string[] w, int i) => new Vector3(N(w[i]), N(w[i + 1]), N(w[i + 2]));

    /// <summary>Runs one command line; false on quit.</summary>
    public bool Execute(string line)
    {
        // Everything from '#' onward is ignored, so "wait 1 # settle" runs as "wait 1".
        int hash = line.IndexOf('#');
        // A null separator splits on any whitespace. RemoveEmptyEntries drops runs of spaces, so
        // w[0] is always the command word.
        var w = (hash >= 0 ? line.Substring(0, hash) : line).Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
        // A blank or comment-only line does nothing and keeps the session going.
        if (w.Length == 0) return true;
        print("> " + string.Join(" ", w));
        try
        {
            switch (w[0])
            {
                // The optional third word is a skin index. When it is absent, null is passed and
                // the profile's current skin is left unchanged.
                case "signin": Game.SignIn(w[1], w.Length > 2 ? uint.Parse(w[2]) : (uint?)null); break;
                case "lobby": Game.Lobby().ForEach(print); break;
                case "loadout": Game.ChooseLoadout(w[1], int.Parse(w[2])).ForEach(print); break;
                case "bind": Game.Bind(int.Parse(w[1]), Game.Key(w[2])); break;
                case "run": print(Game.Describe(Game.StartRun())); break;
                case "spawn": print(Game.Spawn(w[1], V(w, 2)).name + " spawned"); break;
                case "wall": Game.Box("Wall", V(w, 1), V(w, 4)); break;
                case "item": Game.GiveItem(w[1], int.Parse(w[2])); break;
                case "aim": Devices.AimPoint = V(w, 1); break;
                // Takes two numbers as x and z; the vertical part is always 0.
                case "move": Devices.Move = new Vector3(N(w[1]), 0f, N(w[2])); break;
                case "press": Game.Press(Game.Key(w[1])); break;
                case "release": Game.Release(Game.Key(w[1])); break;
                case "tap": Game.Tap(Game.Key(w[1])); break;
                case "wait": Game.Wait(N(w[1])); break;
                case "status": Game.Status().ForEach(print); break;
                case "hud": Game.Hud().ForEach(print); break;
                case "kill": Game.Kill(w[1]); break;
                case "quit": return false;
                default: print("unknown command " + w[0]); break;
            }
        }
        catch (Exception e) when (e is ArgumentException || e is FormatException || e is IndexOutOfRangeException || e is InvalidOperationException)
        {
            // Only these four exception kinds are printed, after which the session continues. Any
            // other exception leaves Execute and ends Main.
            print("error: " + e.Message);
        }
        // Every command except quit keeps the read loop running.
        return true;
    }
}
