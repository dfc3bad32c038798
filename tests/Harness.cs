using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using TMPro;
using Unity.Collections;
using Unity.Netcode;
using Unity.Netcode.Transports.UTP;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

public abstract class Harness : IDisposable
{
    /// <summary>
    /// Prefixes for named-message names; tests build names such as P + "pose" or M +
    /// "respawn.request".
    /// </summary>
    protected const string P = "watchout.player.", M = "watchout.match.", Flood = "watchout.floodlight";
    /// <summary>
    /// Lines is filled by the EngineHost output callback and is always read and written under its
    /// own lock; Heard is filled by the message handlers that Peer registers.
    /// </summary>
    protected readonly List<string> Lines = new List<string>(), Heard = new List<string>();
    /// <summary>
    /// Each test instance gets its own temporary folder, so prefs and room files never carry over
    /// between tests.
    /// </summary>
    protected readonly string Dir = Directory.CreateTempSubdirectory("watchout-test").FullName;
    protected NetworkManager Net;

    protected Harness()
    {
        // Set before the engine is reset and before any scene loads, so code that reads these
        // variables uses this test's folder.
        Environment.SetEnvironmentVariable("PLAYERPREFS_FILE", Path.Combine(Dir, "prefs.json"));
        Environment.SetEnvironmentVariable("ROOMS_DIR", Path.Combine(Dir, "rooms"));
        EngineHost.Reset();
        EngineHost.Output = line => { lock (Lines) Lines.Add(line); };
    }

    public virtual void Dispose()
    {
        // The leave task is discarded unawaited; the 0.1 s of engine time that follows gives it
        // frames to proceed before Reset.
        _ = WatchoutSession.LeaveAsync();
        EngineHost.Run(0.1f);
        EngineHost.Reset();
        EngineHost.Output = Console.WriteLine;
        // A folder that is still in use is left behind rather than failing the test.
        try { Directory.Delete(Dir, true); } catch (IOException) { }
    }

    protected void Start(string scene, string solo = null)
    {
        ExampleScenes.Register(solo);
        EngineHost.Start(scene);
        // One short run lets the scene's first frames execute, so its initial screen lines are
        // already in Lines.
        Run(0.02f);
    }

    protected static string Scene => SceneManager.GetActiveScene().name;
    protected bool Saw(string line) { lock (Lines) return Lines.Contains(line); }
    protected int Count(string line) { lock (Lines) return Lines.Count(l => l == line); }
    /// <summary>
    /// Matches a screen line for any path whose text is exactly the given string, e.g. "screen
    /// GameUI/HunterWin/Label: Hunters win" for Shown("Hunters win").
    /// </summary>
    protected bool Shown(string text) { lock (Lines) return Lines.Any(l => l.StartsWith("screen ") && l.EndsWith(": " + text)); }
    protected string Last(string prefix) { lock (Lines) return Lines.LastOrDefault(l => l.StartsWith(prefix)); }
    protected static void Run(float seconds) => EngineHost.Run(seconds);
    /// <summary>
    /// Fails the test when the condition is still false after the given seconds (5 by default)
    /// passed to RunUntil.
    /// </summary>
    protected static void Until(Func<bool> condition, float seconds = 5f) => Assert.True(EngineHost.RunUntil(condition, seconds));

    /// <summary>
    /// After the release, 0.02 s more is run so the key-up is also processed before the caller
    /// continues.
    /// </summary>
    protected static void Hold(KeyCode key, float seconds)
    {
        EngineHost.SetKey(key, true);
        Run(seconds);
        EngineHost.SetKey(key, false);
        Run(0.02f);
    }

    protected static void Press(KeyCode key) => Hold(key, 0.01f);

    protected static void Mouse(float dx, float dy)
    {
        EngineHost.MoveMouse(dx, dy);
        Run(0.02f);
    }

    /// <summary>
    /// First throws when no component of that type has the name; with several, the lowest instance
    /// ID wins.
    /// </summary>
    static T Named<T>(string name) where T : Component =>
        UnityEngine.Object.FindObjectsByType<T>(FindObjectsSortMode.InstanceID).First(c => c.name == name);

    /// <summary>
    /// Sets the field's text directly; no input events are raised.
    /// </summary>
    protected static void Type(string field, string text) => Named<TMP_InputField>(field).text = text;

    protected static void Click(string button)
    {
        Button b = Named<Button>(button);
        // A click on a non-interactable button is silently ignored, but a frame is still run so
        // the test can observe that nothing changed.
        if (b.interactable) b.onClick.Invoke();
        Run(0.02f);
    }

    /// <summary>
    /// One "name role ready" entry per UI_Player row, joined with ", ", e.g. "Hal Hider Host, Tom
    /// Hider Not ready"; an empty string when there are no rows.
    /// </summary>
    protected static string Roster() => string.Join(", ", UnityEngine.Object.FindObjectsByType<UI_Player>(FindObjectsSortMode.InstanceID)
        .Select(r => $"{r.playerName.text} {r.playerRole.text} {r.playerReady.text}"));

    protected static WatchoutPlayerBase[] Avatars => UnityEngine.Object.FindObjectsByType<WatchoutPlayerBase>(FindObjectsSortMode.InstanceID);
    /// <summary>
    /// Single throws unless exactly one avatar is local.
    /// </summary>
    protected static WatchoutPlayerBase Me => Avatars.Single(p => p.IsLocalAvatar);
    protected static WatchoutPlayerBase Avatar(string id) => Avatars.FirstOrDefault(p => p.NetworkId == id);

    protected static T Prefab<T>(bool hunter) where T : Component
    {
        var catalog = Resources.Load<WatchoutPrefabs>("WatchoutPrefabs");
        // This returns the prefab's own component, including on inactive children, so edits to it
        // reach avatars that are instantiated afterwards.
        return (hunter ? catalog.hunter : catalog.hider).GetComponentInChildren<T>(true);
    }

    protected ushort Host()
    {
        Net = WatchoutNetwork.Ensure();
        Assert.True(Net.StartHost());
        // The port that Peer needs in order to connect its client.
        return Net.GetComponent<UnityTransport>().ConnectionData.Port;
    }

    // Another machine: a NetworkManager beside this process's own (a client, or the host for port 0), recording what it hears.
    protected NetworkManager Peer(ushort port, params string[] hear)
    {
        var go = new GameObject("Peer");
        // Port 0 makes the peer a host and not a client, so the transport address then serves only
        // as its listen data.
        go.AddComponent<UnityTransport>().SetConnectionData("127.0.0.1", port);
        var peer = go.AddComponent<NetworkManager>();
        UnityEngine.Object.DontDestroyOnLoad(go);
        Assert.True(port == 0 ? peer.StartHost() : peer.StartClient());
        foreach (string h in hear)
        {
            // Each spec is "name types", one character per field; for example, P + "pose sbfffff"
            // receiving ("p2", 0, 1, 0, 3, 90, 10) logs "watchout.player.pose p2 0 1 0 3 90 10".
            string[] part = h.Split(' ');
            peer.CustomMessagingManager.RegisterNamedMessageHandler(part[0], (sender, r) =>
                Heard.Add(part[0] + " " + string.Join(" ", part[1].Select(c => Read(r, c)))));
        }
        return peer;
    }

    static string Read(FastBufferReader r, char type)
    {
        switch (type)
        {
            case 's': r.ReadValueSafe(out string s); return s;
            case 'b': r.ReadValueSafe(out byte b); return b.ToString();
            case 'i': r.ReadValueSafe(out int i); return i.ToString();
            // Any type character other than s, b or i reads a float and prints at most one decimal
            // in invariant culture, so 1f gives "1" and 0.9f gives "0.9".
            default: r.ReadValueSafe(out float f); return f.ToString("0.#", CultureInfo.InvariantCulture);
        }
    }

    protected static void Send(NetworkManager peer, string name, params object[] values)
    {
        // The buffer starts at 256 bytes and may grow to 1024.
        using var w = new FastBufferWriter(256, Allocator.Temp, 1024);
        // Dispatch is by runtime type, so a byte must be passed as (byte) to be written as one; an
        // int stays an int, and anything else is converted to float.
        foreach (object v in values)
            if (v is string s) w.WriteValueSafe(s);
            else if (v is byte b) w.WriteValueSafe(b);
            else if (v is int i) w.WriteValueSafe(i);
            else w.WriteValueSafe(Convert.ToSingle(v));
        // A peer that is the server sends to client 1, the first client to connect; a client peer
        // sends to the server.
        peer.CustomMessagingManager.SendNamedMessage(name, peer.IsServer ? 1UL : NetworkManager.ServerClientId, w);
    }

    /// <summary>
    /// Heard collects entries from every peer, so one prefix check sees what all of them received.
    /// </summary>
    protected bool Got(string prefix) => Heard.Any(h => h.StartsWith(prefix));
}
