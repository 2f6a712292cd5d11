using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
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
    public static bool Until(Func<bool> condition, float seconds = 3)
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

/// <summary>A second program: the host example in a child process, over loopback, with its own PlayerPrefs.</summary>
public sealed class OtherProgram : IDisposable
{
    readonly Process process;
    readonly List<string> output = new List<string>();

    public OtherProgram()
    {
        string prefs = Path.Combine(Path.GetTempPath(), "game-other-" + Guid.NewGuid(), "unity3d", "Game");
        Directory.CreateDirectory(prefs);
        File.WriteAllText(Path.Combine(prefs, "PlayerPrefs.json"), "{ \"BroadcastAddress\": \"127.0.0.1\" }");
        var start = new ProcessStartInfo("dotnet", Path.Combine(AppContext.BaseDirectory, "Host.dll")) { RedirectStandardInput = true, RedirectStandardOutput = true };
        start.Environment["XDG_CONFIG_HOME"] = Path.GetDirectoryName(Path.GetDirectoryName(prefs));
        process = Process.Start(start);
        process.OutputDataReceived += (_, e) => { lock (output) if (e.Data != null) output.Add(e.Data); };
        process.BeginOutputReadLine();
    }

    /// <summary>Host commands, as a user types them; the program runs frames only inside them ("wait").</summary>
    public void Send(params string[] commands)
    {
        foreach (string command in commands) process.StandardInput.WriteLine(command);
        process.StandardInput.Flush();
    }

    public bool Printed(string text)
    {
        lock (output) return output.Any(l => l.Contains(text));
    }

    /// <summary>Both programs run their frames until this one shows <paramref name="text"/> under <paramref name="path"/>.</summary>
    public bool Shows(string path, string text, int tries = 30)
    {
        for (int i = 0; i < tries; i++)
        {
            int seen;
            lock (output) seen = output.Count;
            Send("wait 0.2", "show " + path);
            if (GameTest.Until(() => { lock (output) return output.Skip(seen).Any(l => l.Contains(text)); }, 0.5f)) return true;
        }
        return false;
    }

    public void Dispose()
    {
        process.Kill();
        process.Dispose();
    }
}
