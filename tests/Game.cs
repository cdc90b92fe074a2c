/*
 * Wraps a Host whose output all goes to one StringWriter, so a test can drive it with command
 * lines and read back only the text those commands printed.
 */
using System;
using System.IO;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>The example host with its output captured; each command's output is returned.</summary>
sealed class Game : IDisposable
{
    readonly StringWriter output = new StringWriter();
    public Host Host { get; }
    public Game(string pluginDirectory = null) { Host = new Host(output, pluginDirectory: pluginDirectory); }

    public string Do(params string[] lines)
    {
        // Noting the writer's length first lets Do return only the new text: 120 characters before
        // and 150 after returns the last 30.
        int start = output.GetStringBuilder().Length;
        foreach (string line in lines) Host.Execute(line);
        return output.ToString().Substring(start);
    }

    /// <summary>Boots the plug-in and spawns the player holding the hammer.</summary>
    public static Game Started(string player = "player 0 0 0 charge=100", params string[] before)
    {
        var game = new Game();
        // These commands run ahead of boot, so a config value set here is already in place when
        // the plug-in starts.
        game.Do(before);
        game.Do("boot", player);
        return game;
    }

    public string Config => File.ReadAllText(Host.ConfigPath);
    public float Health(string name) => Host.Spawned[name].GetComponent<Character>() is Character c ? c.GetHealth() : Host.Spawned[name].GetComponent<Destructible>().m_health;
    public float Meter => Host.Plugin.Storm.Meter.Percent;

    public void Dispose() => Host.Dispose();
}
