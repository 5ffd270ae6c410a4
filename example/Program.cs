// The start of the game: it does what the Unity player does and no more. It registers the scenes, sets SetupUI's
// fields from the command line (the game server's own -port -players -mode -access are read by SetupUI itself),
// loads the Bootstrap scene and runs the frame loop in real time, taking typed lines as the player's input.
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Reflection;
using System.Threading;
using UnityEngine;
using UnityEngine.SceneManagement;

public static class Program
{
    public static int Main(string[] args)
    {
        // a start without a scene is the dedicated server build's, as the lobby starts it
        string scene = args.Length > 0 && !args[0].StartsWith("-") ? args[0] : "Server";
        Scenes.Register(setupUI => Settings(setupUI, scene, args));
        SceneManager.LoadScene("Bootstrap");

        BlockingCollection<string> lines = new BlockingCollection<string>();
        new Thread(() =>
        {
            string line;
            while ((line = Console.ReadLine()) != null) lines.Add(line);
        }) { IsBackground = true }.Start();

        string shown = "";
        int printAt = 0;
        Stopwatch clock = Stopwatch.StartNew();
        while (!Application.isQuitting)
        {
            PlayerLoop.Frame();
            while (lines.TryTake(out string line))
            {
                Play.Input(line);
                printAt = Time.frameCount + 10;
            }
            string now = Play.Status();
            if (now != shown || Time.frameCount == printAt)
            {
                shown = now;
                Console.WriteLine(Play.Screen());
            }
            int wait = (int)(Time.frameCount * Time.fixedDeltaTime * 1000 - clock.ElapsedMilliseconds);
            if (wait > 0) Thread.Sleep(wait);
        }
        return 0;
    }

    /// <summary>
    /// Sets SetupUI's own fields from "--name value" pairs; a class-typed field (contractAddresses) takes a JSON file.
    /// </summary>
    public static void Settings(SetupUI setupUI, string scene, string[] args)
    {
        setupUI.sceneToLoad = (SceneToLoad)Enum.Parse(typeof(SceneToLoad), scene);
        for (int i = 0; i < args.Length - 1; i++)
        {
            if (!args[i].StartsWith("--")) continue;
            FieldInfo field = typeof(SetupUI).GetField(args[i].Substring(2)) ?? throw new ArgumentException("No SetupUI setting " + args[i]);
            string value = args[++i];
            Type type = field.FieldType;
            field.SetValue(setupUI, type.IsEnum ? Enum.Parse(type, value) : type == typeof(string) ? value
                : type.IsClass ? JsonUtility.FromJson(System.IO.File.ReadAllText(value), type) : Convert.ChangeType(value, type));
        }
    }
}
