// The start: does the engine's part. Builds the scene that the scripts in src/ expect, runs its frames,
// takes a user's actions from standard input and prints the screen as one line whenever it changes.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Threading;
using RTC.Core;
using RTC.UI.Themed;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Video;

public class Scene
{
    /// <summary>
    /// The component that Act and Display read through; Build fills its fields before any message
    /// is sent.
    /// </summary>
    public pplink link;
    public Text status, logCount, errorCount;
    /// <summary>
    /// Only objects made by Add are listed, so only they receive Send's messages; setupcanvas, made
    /// directly, never does.
    /// </summary>
    readonly List<GameObject> objects = new();

    // Builds the scene in dataPath, then sends Awake, OnEnable and Start.
    public static Scene Build(string dataPath)
    {
        // Set before any component exists, so the path is in place when Awake is first sent.
        Application.persistentDataPath = dataPath;
        var scene = new Scene();
        var link = scene.link = scene.Add<pplink>();
        link.VP = scene.Add<VideoPlayer>();
        link.img = scene.Add<Image>();
        link.img2 = scene.Add<Image>();
        link.debugtxt = scene.Add<Text>();
        link.tlc = scene.Add<ThemedLogsContainer>();
        link.debugconsole = link.tlc.gameObject;
        link.PPIPIDUI = scene.Add<InputField>();
        link.setupcanvas = new GameObject();
        // Hidden before the first message: SetActive(false) sends OnDisable to their components
        // now, and Send skips them, so they get no Awake, OnEnable or Start here.
        foreach (var hidden in new[] { link.VP.gameObject, link.img.gameObject, link.img2.gameObject, link.setupcanvas })
            hidden.SetActive(false);
        scene.status = scene.Add<Text>();
        var statusText = scene.status.gameObject.AddComponent<CommandStatusText>();
        // The fields are private and serialized, so reflection fills them as the engine would from
        // the scene file.
        Set(statusText, "_executedColor", new Color(0, 1, 0));
        Set(statusText, "_failedColor", new Color(1, 0, 0));
        scene.logCount = scene.Counter("Log");
        scene.errorCount = scene.Counter("Error");
        // Each message reaches every active object before the next one is sent, so every Awake
        // call finishes before any OnEnable.
        foreach (var message in new[] { "Awake", "OnEnable", "Start" }) scene.Send(message);
        return scene;
    }

    /// <summary>
    /// Each new object holds a Transform, made by the GameObject constructor, and then T.
    /// </summary>
    T Add<T>() where T : Component, new()
    {
        var gameObject = new GameObject();
        objects.Add(gameObject);
        return gameObject.AddComponent<T>();
    }

    /// <summary>
    /// Makes a text label reading 0, with a LogTypeCounter whose private fields point back at the
    /// label and name the log type it counts.
    /// </summary>
    Text Counter(string type)
    {
        var label = Add<Text>();
        label.text = "0";
        var counter = label.gameObject.AddComponent<LogTypeCounter>();
        Set(counter, "_countLabel", label);
        Set(counter, "_type", type);
        return label;
    }

    // Sets a private serialized field, as the engine does.
    static void Set(object component, string field, object value) =>
        component.GetType().GetField(field, BindingFlags.Instance | BindingFlags.NonPublic).SetValue(component, value);

    // Sends a message to every active object.
    public void Send(string message)
    {
        // activeSelf is read at send time, so an object shown by an earlier message receives the
        // messages that follow.
        foreach (var gameObject in objects) if (gameObject.activeSelf) gameObject.SendMessage(message);
    }

    public void Frame()
    {
        Send("Update");
        Send("FixedUpdate");
        // Keys marked by Act count as pressed for exactly one frame: Update sees them, and they
        // are cleared before the next Act.
        Input.keysDown.Clear();
    }

    // One line of standard input, a user's action.
    public void Act(string line)
    {
        // Checks run in order and the first match wins. id and close apply only while the setup
        // canvas is shown. Anything unmatched goes to the console as a command, including
        // brightness with an unparsable number. For "brightness 0.4", Substring(11) leaves 0.4,
        // which is parsed with the invariant culture.
        if (line == "up") Input.keysDown.Add(KeyCode.UpArrow);
        else if (line == "down") Input.keysDown.Add(KeyCode.DownArrow);
        else if (line == "setup") link.onsetup();
        else if (line.StartsWith("id ") && link.setupcanvas.activeSelf) link.PPIPIDUI.text = line.Substring(3);
        else if (line == "close" && link.setupcanvas.activeSelf) link.onclosesetup();
        else if (line.StartsWith("brightness ") && float.TryParse(line.Substring(11), CultureInfo.InvariantCulture, out var v)) link.setbrgighness(v);
        else RTConsole.Instance.ExecuteCommand(line);
    }

    /// <summary>
    /// Builds one line from the visible state. A hidden part prints off. A picture with no sprite
    /// prints its size as a bare x, because both null sizes format as empty.
    /// </summary>
    public string Display()
    {
        var colour = link.img.color;
        var picture = link.img2;
        var texture = picture.sprite?.texture;
        var video = link.VP;
        return string.Create(CultureInfo.InvariantCulture,
            $"text [{link.debugtxt.text}] | colour {On(link.img.gameObject.activeSelf, $"{colour.r},{colour.g},{colour.b}")} | " +
            $"picture {On(picture.gameObject.activeSelf, $"{texture?.width}x{texture?.height} {picture.transform.angle}deg")} | " +
            $"video {On(video.gameObject.activeSelf && video.enabled, $"{video.url} {(video.isPlaying ? "playing" : "stopped")}")} | " +
            $"console {On(link.debugconsole.activeSelf)} | setup {On(link.setupcanvas.activeSelf, $"[{link.PPIPIDUI.text}]")} | " +
            $"brightness {UnityEngine.Screen.brightness} | Log {logCount.text} Error {errorCount.text} | {status.text}");
    }

    /// <summary>
    /// Trim drops the trailing space when what is empty, so a shown part with no detail prints just
    /// on.
    /// </summary>
    static string On(bool shown, string what = "") => shown ? ("on " + what).Trim() : "off";

    public static void Main(string[] args)
    {
        // The scene is built only when DATA holds an ip.txt.
        if (args.Length != 1 || !File.Exists(Path.Combine(args[0], "ip.txt")))
        {
            Console.WriteLine("usage: example DATA, where DATA/ip.txt holds the PP server's address");
            return;
        }
        var scene = Build(args[0]);
        // A background thread queues input lines, so the frame loop never waits on standard input;
        // the loop takes at most one line per frame.
        var lines = new BlockingCollection<string>();
        new Thread(() =>
        {
            for (string line; (line = Console.ReadLine()) != null;) lines.Add(line);
            lines.CompleteAdding();
        }) { IsBackground = true }.Start();
        string shown = null;
        // IsCompleted turns true only after input ends and every queued line has been taken, so no
        // action is lost.
        while (!lines.IsCompleted)
        {
            if (lines.TryTake(out var line)) scene.Act(line);
            scene.Frame();
            var screen = scene.Display();
            // Printed only when it differs from the last line shown.
            if (screen != shown) Console.WriteLine(shown = screen);
            // Integer division gives the pause per frame: a target of 60 gives 16 ms.
            Thread.Sleep(1000 / Application.targetFrameRate);
        }
        // Sent once input has closed, to the objects still active.
        scene.Send("OnApplicationQuit");
    }
}
