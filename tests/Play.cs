using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Host;
using RoR2;
using RoR2.CharacterAI;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>The plug-in as the program joins it: one session for all the tests (the loader loads a plug-in once a
/// process), with the config's Verbose log on; each test starts its own run.</summary>
public static class Play
{
    static readonly List<string> log = new List<string>();
    static readonly Session session;
    public static readonly List<string> Boot;
    public static string ConfigDir => Path.Combine(AppContext.BaseDirectory, "BepInEx", "config");

    static Play()
    {
        if (Directory.Exists(ConfigDir)) Directory.Delete(ConfigDir, true);
        session = new Session(log.Add, new[] { "Debug:Verbose log=true" });
        Boot = log.ToList();
    }

    /// <summary>Runs commands as typed into the example; returns what they printed.</summary>
    public static List<string> Do(params string[] commands)
    {
        int at = log.Count, errors = Game.Exceptions.Count;
        foreach (var c in commands) session.Execute(c);
        Assert.Equal(errors, Game.Exceptions.Count);
        return log.Skip(at).ToList();
    }

    public static CharacterBody Body(string name) => Game.Find(name);
    public static CharacterBody Player => Game.Player;

    /// <summary>Monsters that stay where they were put (their AI off), with the given health.</summary>
    public static void Hold(float health, params string[] names)
    {
        foreach (var n in names)
        {
            var b = Body(n);
            b.master.GetComponent<BaseAI>().enabled = false;
            b.inputBank.moveVector = Vector3.zero;
            b.baseMaxHealth = health;
            b.RecalculateStats();
            b.healthComponent.health = b.maxHealth;
        }
    }

    /// <summary>The DAMAGE trace lines: (source, victim, coefficient, health lost).</summary>
    public static List<(string source, string victim, float coef, float loss)> Hits(this IEnumerable<string> lines) => lines
        .Select(l => Regex.Match(l, @"DAMAGE source=(\S+) victim=(\S+) team=\S+ coef=(\S+) loss=(\S+)")).Where(m => m.Success)
        .Select(m => (m.Groups[1].Value, m.Groups[2].Value, F(m.Groups[3].Value), F(m.Groups[4].Value))).ToList();
    static float F(string s) => float.Parse(s, CultureInfo.InvariantCulture);

    /// <summary>The live scene objects of that name.</summary>
    public static List<GameObject> Scene(string name) => Engine.Objects.Where(g => g && g.name == name && g.activeInHierarchy).ToList();
}
