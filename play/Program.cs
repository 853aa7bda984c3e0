using System;
using UnityEngine;

/// <summary>
/// Starts the game under the engine stand-in and runs one frame per line of input: the line names
/// the keys and buttons held in that frame (KeyCode names, e.g. "W Mouse0"). End of input quits.
/// Prints what a player would see: the game's log lines and each UI text it sets.
/// </summary>
public static class Program
{
    public static void Main()
    {
        EngineHost.TextChanged += (label, text) => Console.WriteLine(label + ": " + text);
        GameScene.Register();
        EngineHost.Start(GameScene.SceneName);

        string line;
        while ((line = Console.ReadLine()) != null && !Application.isQuitting)
        {
            EngineHost.Hold(line.Split(' ', StringSplitOptions.RemoveEmptyEntries));
            EngineHost.Step();
        }

        EngineHost.Quit();
    }
}
