using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// The tests' side of the engine stand-in: a fresh scene per test, frames on demand, and the game
/// server stand-in on 127.0.0.1 for the jobs that talk to the server.
/// </summary>
public static class World
{
    private static GameServer.Server server;

    public static GameServer.Server Server
    {
        get
        {
            if (server == null) server = new GameServer.Server(StartExample.FreePort());
            return server;
        }
    }

    /// <summary>
    /// Loads an empty scene: every object but those kept with DontDestroyOnLoad goes. What a new
    /// process would not carry over from the last test goes too: the log handlers that earlier
    /// scenes' controllers left subscribed, an error window's flag and the server clock's offset.
    /// </summary>
    public static void Reset()
    {
        SceneManager.LoadScene("Test");
        EngineHost.RunFrame();
        typeof(Application).GetField("logMessageReceived", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);
        typeof(ErrorWindow).GetProperty("Opened").SetValue(null, false);
        TitanTime.SetServerTime(DateTime.UtcNow);
        PlayerPrefs.DeleteAll();
        Time.timeScale = 1f;
    }

    public static void Frames(int count = 1, float deltaTime = 1f / 60f)
    {
        for (int i = 0; i < count; i++) EngineHost.RunFrame(deltaTime);
    }

    /// <summary>Runs frames until done holds, for at most the given real seconds.</summary>
    public static void RunUntil(Func<bool> done, float seconds = 20f)
    {
        Stopwatch clock = Stopwatch.StartNew();
        while (!done())
        {
            Assert.True(clock.Elapsed.TotalSeconds < seconds, "timed out waiting");
            EngineHost.RunFrame();
            Thread.Sleep(1);
        }
    }

    /// <summary>
    /// Runs the action against a server stand-in of its own, World.Server meanwhile, whose answer at
    /// path (under Data/answers) is edited, or left out where the edit gives null: another player's
    /// data.
    /// </summary>
    public static void WithAnswer(string path, Func<string, string> edit, Action run)
    {
        string data = Path.Combine(Path.GetTempPath(), "answers-" + Guid.NewGuid().ToString("N"));
        foreach (string file in Directory.GetFiles(GameServer.Server.DataDirectory, "*", SearchOption.AllDirectories))
        {
            string copy = Path.Combine(data, Path.GetRelativePath(GameServer.Server.DataDirectory, file));
            Directory.CreateDirectory(Path.GetDirectoryName(copy));
            File.Copy(file, copy);
        }
        string answer = Path.Combine(data, "answers", path);
        string edited = edit(File.ReadAllText(answer));
        if (edited == null) File.Delete(answer);
        else File.WriteAllText(answer, edited);
        GameServer.Server shared = server;
        try
        {
            using (server = new GameServer.Server(StartExample.FreePort(), data)) run();
        }
        finally
        {
            server = shared;
            Directory.Delete(data, true);
        }
    }

    /// <summary>The Common scene as the start example builds it, on the server stand-in.</summary>
    public static GameObject Common(Scene startingScene = Scene.LEVELEDITOR)
    {
        return StartExample.CreateCommonScene(Server.Address, startingScene);
    }

    /// <summary>Runs the action with a tester's admin credentials in the game's Resources, removed after.</summary>
    public static void AsAdmin(Action run)
    {
        string file = Path.Combine(AppContext.BaseDirectory, "Resources", "admincredentials.txt");
        File.WriteAllText(file, "tester-secret");
        try
        {
            run();
        }
        finally
        {
            File.Delete(file);
        }
    }

    /// <summary>
    /// The child at path under parent (made with its missing parents), with a T on it; the scene
    /// would hold these objects.
    /// </summary>
    public static T Child<T>(GameObject parent, string path) where T : Component
    {
        Transform current = parent.transform;
        foreach (string name in path.Split('/'))
        {
            Transform next = current.Find(name);
            if (next == null)
            {
                next = new GameObject(name).transform;
                next.SetParent(current, false);
            }
            current = next;
        }
        return current.GetComponent<T>() ?? current.gameObject.AddComponent<T>();
    }
}
