using System;
using UnityEngine;

/// <summary>
/// The start. It does the engine player's part: registers the two scenes, loads TitleScene, then
/// takes the player's actions from standard input, one a line, and runs the frames in between.
/// </summary>
public static class Program
{
    public static void Main()
    {
        Scenes.Register();
        EnginePlayer.LoadScene("TitleScene");
        EnginePlayer.RunFrame();
        Console.WriteLine(PlayerActions.Usage);

        string line;

        while ((line = Console.ReadLine()) != null)
        {
            if (!PlayerActions.Run(line))
            {
                break;
            }
        }

        // quit and the end of input both close the program as closing the window does.
        EnginePlayer.Quit();
    }
}

/// <summary>
/// Registers the scenes under the names that src/ loads.
/// </summary>
public static class Scenes
{
    public static void Register()
    {
        EnginePlayer.RegisterScene("TitleScene", TitleScene.Build);
        EnginePlayer.RegisterScene("GamePlayScene", GamePlayScene.Build);
    }
}
