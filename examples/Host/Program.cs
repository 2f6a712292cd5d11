// The start: plays Unity's part for the game's scripts. It loads the scenes, runs the frames (60 a game
// second, paced to real time so that sockets can answer), feeds input from commands on standard input and
// prints what a screen would show.
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

public static class Program
{
    /// <summary>
    /// Scene builders must be registered before LoadScene can find "Menu". Frames advance only
    /// inside commands, so nothing runs while ReadLine waits. A malformed number, key name or panel
    /// name throws out of Run, and nothing here catches it.
    /// </summary>
    public static void Main()
    {
        Scenes.Register();
        SceneManager.LoadScene("Menu");
        var commands = new Commands(Console.Out);
        string line;
        while ((line = Console.ReadLine()) != null && commands.Run(line)) { }
    }
}

public class Commands
{
    readonly TextWriter output;
    readonly Stopwatch clock = Stopwatch.StartNew();
    /// <summary>
    /// The index of the next frame to run, used by Frames to schedule it.
    /// </summary>
    long frames;

    public Commands(TextWriter output) { this.output = output; }

    /// <summary>Runs one command line; false on quit.</summary>
    public bool Run(string line)
    {
        // Text after '#' is dropped, so "wait 1 # settle" runs as "wait 1".
        line = line.Split('#')[0].Trim();
        if (line.Length == 0) return true;
        string[] words = line.Split(' ', 2);
        string arg = words.Length > 1 ? words[1].Trim() : "";
        switch (words[0])
        {
            case "quit": return false;
            // Seconds become frames: "wait 0.5" gives 30. A value of 1/120 gives 0.5, which
            // Math.Round takes to 0, so no frame runs.
            case "wait": Frames((int)Math.Round(Number(arg) * 60)); break;
            case "click": Click(arg); break;
            case "type":
                // A path may hold spaces: the longest prefix that names an object is the path.
                int cut = arg.Length;
                while (cut > 0 && GameObject.Find(arg.Substring(0, cut)) == null) cut = arg.LastIndexOf(' ', cut - 1);
                // If no prefix matches, cut ends at -1, so the whole argument is looked up again
                // and reported as not found. If the whole argument is a path, the field's text is
                // set to "".
                InputField field = Find(cut > 0 ? arg.Substring(0, cut) : arg)?.GetComponent<InputField>();
                if (field != null) field.text = cut < arg.Length ? arg.Substring(cut + 1) : "";
                break;
            // The key stays held until a matching "up" command; one frame runs so scripts see the
            // change.
            case "key": Input.SetKey(Enum.Parse<KeyCode>(arg), true); Frames(1); break;
            case "up": Input.SetKey(Enum.Parse<KeyCode>(arg), false); Frames(1); break;
            case "mouse":
                string[] xz = arg.Split(' ');
                // The two numbers are world x and z on the y = 0 plane. They become a screen point
                // through Camera.main, so the scene needs a camera tagged MainCamera.
                Input.mousePosition = Camera.main.WorldToScreenPoint(new Vector3(Number(xz[0]), 0, Number(xz[1])));
                Frames(1);
                break;
            case "press":
                // The button is down for one frame and up for the next, so each state is seen in
                // its own frame.
                int button = int.Parse(arg);
                Input.SetMouseButton(button, true);
                Frames(1);
                Input.SetMouseButton(button, false);
                Frames(1);
                break;
            case "scroll": Input.SetAxis("Mouse ScrollWheel", Number(arg)); Frames(1); break;
            case "drag":
                string[] d = arg.Split(' ');
                // Button 1 is held while the axis deltas are set, then released on the following
                // frame.
                Input.SetMouseButton(1, true);
                Input.SetAxis("Mouse X", Number(d[0]));
                Input.SetAxis("Mouse Y", Number(d[1]));
                Frames(1);
                Input.SetMouseButton(1, false);
                Frames(1);
                break;
            case "show": Show(arg); break;
            case "panel": GameFacade.Instance.PushUI(Enum.Parse<UIPanelType>(arg)); break;
            default: output.WriteLine("unknown command: " + line); break;
        }
        return true;
    }

    /// <summary>
    /// The invariant culture makes "0.5" parse the same whatever the machine's locale.
    /// </summary>
    static float Number(string s) => float.Parse(s, CultureInfo.InvariantCulture);

    /// <summary>Runs n frames, each no sooner than its time, 60 to a second.</summary>
    public void Frames(int n)
    {
        for (int i = 0; i < n; i++)
        {
            // Milliseconds until this frame is due, truncated: frame 120 is due at 2000 ms, so at
            // 1990 ms it sleeps 10. If the loop is more than 100 ms late, for example after five
            // seconds waiting for a command, the count restarts from now instead of running a
            // burst of catch-up frames.
            long due = frames * 1000 / 60 - clock.ElapsedMilliseconds;
            if (due > 0) Thread.Sleep((int)due);
            else if (due < -100) frames = clock.ElapsedMilliseconds * 60 / 1000; // after waiting for input: paced from now
            frames++;
            Engine.Step();
        }
    }

    /// <summary>
    /// Unlike GameObject.Find, this prints "not found" before returning null.
    /// </summary>
    GameObject Find(string path)
    {
        GameObject go = GameObject.Find(path);
        if (go == null) output.WriteLine("not found: " + path);
        return go;
    }

    /// <summary>
    /// A Toggle wins over a Button on the same object; clicking a Toggle flips isOn without
    /// invoking anything else.
    /// </summary>
    void Click(string path)
    {
        GameObject go = Find(path);
        if (go == null) return;
        Toggle toggle = go.GetComponent<Toggle>();
        if (toggle != null) toggle.isOn = !toggle.isOn;
        else if (go.GetComponent<Button>() != null) go.GetComponent<Button>().onClick.Invoke();
        else output.WriteLine("nothing to click: " + path);
    }

    void Show(string path)
    {
        // An empty path prints every root object's tree, in the unsorted order FindObjectsByType
        // returns.
        if (path.Length == 0)
            foreach (GameObject root in UnityEngine.Object.FindObjectsByType<Transform>(FindObjectsSortMode.None)
                         .Where(t => t.parent == null).Select(t => t.gameObject))
                Show(root, 0);
        else if (Find(path) is GameObject go) Show(go, 0);
    }

    void Show(GameObject go, int depth)
    {
        // An inactive object is skipped together with all its children, because the recursion
        // stops here.
        if (!go.activeSelf) return;
        string line = new string(' ', depth * 2) + go.name + " " + go.transform.position;
        // Each component adds at most one field. A sprite is shown only when enabled, and a sound
        // only while playing.
        foreach (Component c in go.GetComponents<Component>())
            switch (c)
            {
                case Text t: line += $" text=\"{t.text}\" color={t.color}"; break;
                case Image i: line += $" image={i.color} fill={i.fillAmount.ToString(CultureInfo.InvariantCulture)}"; break;
                case Slider s: line += " slider=" + s.value.ToString(CultureInfo.InvariantCulture); break;
                case Toggle t: line += " toggle=" + (t.isOn ? "on" : "off"); break;
                case InputField f: line += $" input=\"{f.text}\""; break;
                // "0.##" prints 5 as "5" and 5.25 as "5.25".
                case Camera cam: line += " size=" + cam.orthographicSize.ToString("0.##", CultureInfo.InvariantCulture); break;
                case SpriteRenderer r when r.enabled: line += " sprite=" + r.color; break;
                case AudioSource a when a.isPlaying: line += " playing=" + (a.clip == null ? "none" : a.clip.name); break;
            }
        output.WriteLine(line);
        for (int i = 0; i < go.transform.childCount; i++) Show(go.transform.GetChild(i).gameObject, depth + 1);
    }
}
