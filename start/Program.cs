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
        var lines = new System.Collections.Concurrent.BlockingCollection<string>();
        new System.Threading.Thread(() =>
        {
            for (string typed = Console.ReadLine(); typed != null; typed = Console.ReadLine()) lines.Add(typed);
            lines.CompleteAdding();
        }) { IsBackground = true }.Start();
        while (!EngineLoop.QuitRequested && !lines.IsCompleted)
        {
            // While nothing is typed, frames go on at the pace of real time, as on a device: what the online
            // server sends (the opponent's moves, its pings) is handled on the frame loop.
            if (!lines.TryTake(out string line, (int)(EngineLoop.FrameDelta * 1000)))
            {
                EngineLoop.RunFrame();
                continue;
            }
            string output = device.Execute(line);
            if (output.Length > 0) Console.WriteLine(output);
            if (line.Trim() == "quit") break;
        }
        return 0;
    }
}
