// The engine's part of Watchout: loads the scene named by the first argument, runs frames in real time and plays the
// commands read from standard input, one a line; exits at the end of input.
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Threading;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Main registers the example scenes, starts the engine and then loops. About every 15 ms it steps
/// the engine by the real elapsed time, capped at 0.1 s. Only when no wait or hold is running does
/// it take the next command, from a queue that a background reader thread fills. Key state carries
/// across iterations: a pressed key is released after one step, and a held key when its duration
/// ends. The loop ends once input is closed and every queued command has been taken.
/// </summary>
public static class Program
{
    public static void Main(string[] args)
    {
        // The invariant culture makes float.Parse read "0.5" the same on every machine and makes
        // printed numbers use a dot.
        CultureInfo.DefaultThreadCurrentCulture = CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
        string scene = args.Length > 0 ? args[0] : "MainMenu";
        // The second argument, lower-cased, picks the solo role; without it no WatchoutSoloRole is
        // added.
        ExampleScenes.Register(args.Length > 1 ? args[1].ToLowerInvariant() : null);
        EngineHost.Start(scene);

        var lines = new BlockingCollection<string>();
        // ReadLine blocks, so reading runs on its own background thread, and CompleteAdding marks
        // the end of input for the loop.
        new Thread(() =>
        {
            for (string line; (line = Console.ReadLine()) != null;) lines.Add(line);
            lines.CompleteAdding();
        }) { IsBackground = true }.Start();

        var clock = Stopwatch.StartNew();
        double last = 0, busyUntil = 0;
        KeyCode? held = null, pressed = null;
        while (true)
        {
            Thread.Sleep(15);
            double now = clock.Elapsed.TotalSeconds;
            // The cap means that even after a 0.5 s stall the step is still 0.1 s.
            EngineHost.Step((float)Math.Min(now - last, 0.1));
            last = now;
            // A press lasts exactly one step: it is set after one step and cleared after the next.
            if (pressed != null) { EngineHost.SetKey(pressed.Value, false); pressed = null; }
            // While a wait or hold runs, frames still advance but no command is read.
            if (now < busyUntil) continue;
            if (held != null) { EngineHost.SetKey(held.Value, false); held = null; }
            if (!lines.TryTake(out string command))
            {
                // IsCompleted is true only once adding has finished and the queue is empty.
                if (lines.IsCompleted) break;
                continue;
            }

            string[] word = command.Trim().Split(' ', 2);
            string rest = word.Length > 1 ? word[1] : "";
            string[] arg = rest.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            switch (word[0])
            {
                // For example, "wait 1.5" reads no further commands for 1.5 seconds.
                case "wait": busyUntil = now + float.Parse(arg[0]); break;
                case "hold":
                    // Key names are case-insensitive; for example, "hold w 2" holds W for 2
                    // seconds, and the key is released once that time has passed.
                    held = Enum.Parse<KeyCode>(arg[0], true);
                    EngineHost.SetKey(held.Value, true);
                    busyUntil = now + float.Parse(arg[1]);
                    break;
                case "press":
                    pressed = Enum.Parse<KeyCode>(arg[0], true);
                    EngineHost.SetKey(pressed.Value, true);
                    break;
                case "mouse": EngineHost.MoveMouse(float.Parse(arg[0]), float.Parse(arg[1])); break;
                case "type":
                    // The first word names the field and everything after it, spaces included, is
                    // the text; "type name" with nothing after it empties the field.
                    int space = rest.IndexOf(' ');
                    string field = space < 0 ? rest : rest.Substring(0, space);
                    var input = Find<TMP_InputField>(field);
                    if (input != null) input.text = space < 0 ? "" : rest.Substring(space + 1);
                    break;
                case "click":
                    var button = Find<Button>(rest);
                    // A button that is not interactable is ignored, just as a user could not click
                    // it.
                    if (button != null && button.interactable) button.onClick.Invoke();
                    break;
                case "show": Show(); break;
                case "": break;
                default: Console.WriteLine("unknown command: " + command); break;
            }
        }
    }

    /// <summary>
    /// This matches on the GameObject name, returns the first match in instance-ID order, and gives
    /// null when nothing matches.
    /// </summary>
    private static T Find<T>(string name) where T : Component =>
        UnityEngine.Object.FindObjectsByType<T>(FindObjectsSortMode.InstanceID).FirstOrDefault(c => c.name == name);

    private static void Show()
    {
        foreach (var p in UnityEngine.Object.FindObjectsByType<WatchoutPlayerBase>(FindObjectsSortMode.InstanceID))
        {
            string ammo = p.ActiveWeapon != null ? $" ammo {p.ActiveWeapon.Magazine}/{p.ActiveWeapon.Reserve}" : "";
            EngineHost.Print($"avatar {p.name} at {p.transform.position} yaw {p.transform.eulerAngles.y:F0} " +
                $"health {p.Health:F0} dead {p.IsDead} flashlight {(p.FlashlightOn ? "on" : "off")}{ammo}");
        }
        foreach (var f in UnityEngine.Object.FindObjectsByType<WatchoutFloodlight>(FindObjectsSortMode.InstanceID))
        {
            Transform top = f.transform.Find("Top");
            // Pitch is read from the aim child when it exists and from the Top itself otherwise.
            Transform aim = top.Find("FloodlightAim") ?? top;
            // DeltaAngle maps 0 to 360 onto -180 to 180, so 350 prints as -10.
            EngineHost.Print($"floodlight {f.name} yaw {Mathf.DeltaAngle(0f, top.localEulerAngles.y):F0} " +
                $"pitch {Mathf.DeltaAngle(0f, aim.localEulerAngles.x):F0}");
        }
    }
}
