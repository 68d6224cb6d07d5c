using System;
using System.IO;
using TMPro;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// Starts the program as the example does, on its own PlayerPrefs file, and plays the player's
/// actions through the example. The engine's state is static, so tests run one at a time.
/// </summary>
public sealed class Play : IDisposable
{
    private readonly TextWriter console = Console.Out;
    private StringWriter output = new StringWriter();

    public Play(string prefsPath = null)
    {
        PrefsPath = prefsPath ?? Path.Combine(Path.GetTempPath(), "clicker-test-" + Guid.NewGuid().ToString("N") + ".json");
        Environment.SetEnvironmentVariable("PLAYERPREFS_PATH", PrefsPath);
        Console.SetOut(output);
        EnginePlayer.Reset();
        Scenes.Register();
        EnginePlayer.LoadScene("TitleScene");
        EnginePlayer.RunFrame();
    }

    public string PrefsPath { get; }

    /// <summary>
    /// What the program printed since the last call.
    /// </summary>
    public string TakeOutput()
    {
        string text = output.ToString();
        output = new StringWriter();
        Console.SetOut(output);
        return text;
    }

    /// <summary>
    /// Plays the actions; each must be done.
    /// </summary>
    public Play Do(params string[] lines)
    {
        foreach (string line in lines)
        {
            Assert.Null(Refused(line));
        }

        return this;
    }

    /// <summary>
    /// Plays one action and returns why it couldn't be done, or null.
    /// </summary>
    public string Refused(string line)
    {
        return PlayerActions.Do(line.Split(' ', StringSplitOptions.RemoveEmptyEntries));
    }

    public Play StartGame()
    {
        return Do("click StartButton", "wait 0.3");
    }

    public GameObject Object(string name)
    {
        Assert.Null(PlayerActions.Find(name, out GameObject found));
        return found;
    }

    public string Text(string name)
    {
        return Object(name).GetComponent<TextMeshProUGUI>().text;
    }

    public bool Shown(string name)
    {
        return PlayerActions.Find(name, out _) == null;
    }

    public string Screen()
    {
        return PlayerActions.Look();
    }

    /// <summary>
    /// Closes the program and starts it again on the same PlayerPrefs file.
    /// </summary>
    public Play Restart()
    {
        EnginePlayer.Quit();
        Console.SetOut(console);
        return new Play(PrefsPath);
    }

    public void Dispose()
    {
        Console.SetOut(console);
        File.Delete(PrefsPath);
    }
}
