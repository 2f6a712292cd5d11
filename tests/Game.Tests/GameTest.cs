using System;
using System.IO;
using System.Threading;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>Each test starts from a fresh engine with the host's first scene loaded, as the host starts the game.</summary>
public abstract class GameTest : IDisposable
{
    static readonly TextWriter stdout = Console.Out;
    protected readonly StringWriter log = new StringWriter();
    protected readonly Commands host;

    static GameTest()
    {
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Path.GetTempPath(), "game-tests-" + Environment.ProcessId));
    }

    protected GameTest()
    {
        Console.SetOut(TextWriter.Synchronized(log));
        Engine.Reset();
        PlayerPrefs.SetString("BroadcastAddress", "127.0.0.1");
        host = new Commands(Console.Out);
        Scenes.Register();
        SceneManager.LoadScene("Menu");
    }

    public void Dispose()
    {
        Engine.Reset();
        Console.SetOut(stdout);
    }

    protected static GameFacade Facade => GameFacade.Instance;

    /// <summary>Host commands, as a user types them (frames paced to real time).</summary>
    protected void Run(params string[] lines)
    {
        foreach (string line in lines) host.Run(line);
    }

    /// <summary>Runs frames at full speed.</summary>
    protected static void Frames(int n)
    {
        for (int i = 0; i < n; i++) Engine.Step();
    }

    /// <summary>Runs frames, giving sockets time, until the condition holds; false when it never did.</summary>
    protected static bool Until(Func<bool> condition, float seconds = 3)
    {
        DateTime end = DateTime.Now.AddSeconds(seconds);
        while (!condition())
        {
            if (DateTime.Now > end) return false;
            Thread.Sleep(5);
            Engine.Step();
        }
        return true;
    }

    protected static GameObject Find(string path) => GameObject.Find(path);
    protected static T Find<T>(string path) => GameObject.Find(path).GetComponent<T>();
    protected string Log => log.ToString();
}
