// Loads the plugin the way the example does, on a fresh stand-in game, and keeps what it logs.
using System;
using System.IO;
using System.Reflection;
using UnityEngine;
using ValsaFen;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

internal static class Harness
{
    private static readonly StringWriter log = new();

    static Harness() => Console.SetOut(log);

    internal static string Log => log.ToString();

    // A fresh game with the plugin loaded; `prepare` runs on the game before BepInEx loads the plugin.
    internal static Plugin Load(Action? prepare = null)
    {
        log.GetStringBuilder().Clear();
        foreach (var song in typeof(Plugin).GetProperties(BindingFlags.Static | BindingFlags.NonPublic))
            if (song.PropertyType == typeof(AudioClip)) song.SetValue(null, null);
        StandInGame.Start();
        prepare?.Invoke();
        return StandInGame.LoadPlugin<Plugin>();
    }

    // The plugin loaded and its songs read (they load over the first frames).
    internal static Plugin Play()
    {
        var plugin = Load();
        StandIn.Run(0.1f);
        return plugin;
    }

    internal static string Folder => Path.GetDirectoryName(typeof(Plugin).Assembly.Location)!;
}
