using System;
using System.IO;
using UnityEngine.Host;

/// <summary>
/// Starts the game on this machine and is its device: prints the screen and reads typed commands from standard
/// input, one a line. Setting: --profile DIR (or GAME_PROFILE) names the profile folder (PlayerPrefs, logs).
/// </summary>
public static class Program
{
    public static int Main(string[] args)
    {
        string profile = Environment.GetEnvironmentVariable("GAME_PROFILE") ?? Path.Combine("profiles", "default");
        for (int i = 0; i + 1 < args.Length; i++)
            if (args[i] == "--profile") profile = args[i + 1];

        GameHost.Boot(profile);
        Console.WriteLine(Device.Show());
        GameHost.RunUntil(() => EngineLoop.ActiveScene == GameHost.GameplaySceneName, 10);
        EngineLoop.RunFor(0.5f);
        Console.WriteLine(Device.Show());

        var device = new Device();
        string line;
        while (!EngineLoop.QuitRequested && (line = Console.ReadLine()) != null)
        {
            string output = device.Execute(line);
            if (output.Length > 0) Console.WriteLine(output);
            if (line.Trim() == "quit") break;
        }
        return 0;
    }
}
