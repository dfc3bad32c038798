/*
 * Tests of the MainMenu lobby, driven through its name and code fields and its Create, Join,
 * Ready, Role, Start and Leave buttons. They check name cleanup and join codes, join-code
 * validation, the room file and its role entry, the role kept across engine resets, and a leave
 * that can safely be repeated. The last two tests start a second copy of the example as a child
 * process that shares the rooms folder. It is steered by text commands on its standard input, and
 * its printed screen lines are read back from standard output, so both sides of a real two-player
 * lobby can be observed.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Unity.Netcode;
using Unity.Netcode.Transports.UTP;
using Unity.Services.Authentication;
using UnityEngine;
using Xunit;

public class LobbyTests : Harness
{
    /// <summary>
    /// Single also asserts that exactly one room file exists in the rooms folder that Harness
    /// configured.
    /// </summary>
    string RoomFile => Directory.GetFiles(Path.Combine(Dir, "rooms")).Single();

    [Fact]
    public void CreateShowsSanitizedNameAsHostWithCode()
    {
        Start("MainMenu");
        // Leading and trailing spaces are dropped, each inner space becomes an underscore and "!"
        // is removed, giving "Ann__Lee".
        Type("name", " Ann  Lee! ");
        Click("Create");
        Click("Ready");
        // The ready column reads "Host" for the room's creator even after Ready has been clicked.
        Assert.Equal("Ann__Lee Hider Host", Roster());
        // The join code is six characters, each an uppercase letter or a digit.
        Assert.Matches("^[A-Z0-9]{6}$", WatchoutSession.Current.Code);
        Assert.Equal("screen MenuUI/JoinCode: " + WatchoutSession.Current.Code, Last("screen MenuUI/JoinCode"));
        Assert.True(NetworkManager.Singleton.IsHost);
        // The room file records the port the host actually listens on, which is what lets another
        // process find it.
        Assert.Contains("\"Port\":" + NetworkManager.Singleton.GetComponent<UnityTransport>().ConnectionData.Port, File.ReadAllText(RoomFile));
    }

    [Fact]
    public void JoinRejectsEmptyCodeAndNormalizesUnknownOne()
    {
        Start("MainMenu");
        Type("name", "Quill");
        // A blank code is rejected before any networking or sign-in: no NetworkManager exists and
        // the typed name has not reached the authentication player name.
        Type("code", " ");
        Click("Join");
        Assert.Equal("screen MenuUI/Status: Enter a join code first.", Last("screen MenuUI/Status"));
        Assert.Null(NetworkManager.Singleton);
        Assert.DoesNotContain("Quill", AuthenticationService.Instance.PlayerName ?? "");
        // The code is trimmed and uppercased before lookup, so " abc12 " is searched for as
        // "ABC12"; no matching room file leaves no session.
        Type("code", " abc12 ");
        Click("Join");
        Assert.Equal("screen MenuUI/Status: No room found with code \"ABC12\".", Last("screen MenuUI/Status"));
        Assert.Null(WatchoutSession.Current);
    }

    [Fact]
    public void RoleFlipsIsPublishedAndKeptAcrossRuns()
    {
        Start("MainMenu");
        Type("name", "Rhea");
        Click("Create");
        // The published room data carries the creator's role and is rewritten when the role flips.
        Assert.Contains("\"hider\"", File.ReadAllText(RoomFile));
        Click("Role");
        Assert.Equal(WatchoutRole.Hunter, WatchoutSession.PreferredRole);
        Assert.Equal("Rhea Hunter Host", Roster());
        Assert.Contains("\"hunter\"", File.ReadAllText(RoomFile));
        // Reset stands in for a new run; the Hunter preference must come back from the stored
        // prefs.
        EngineHost.Reset();
        Assert.Equal(WatchoutRole.Hunter, WatchoutSession.PreferredRole);
    }

    [Fact]
    public void LeaveClearsRoomAndSecondLeaveDoesNothing()
    {
        Start("MainMenu");
        Type("name", "Lea");
        Click("Create");
        string room = RoomFile;
        Click("Leave");
        Assert.Null(WatchoutSession.Current);
        Assert.Equal("", Roster());
        Assert.Equal("screen MenuUI/JoinCode: ", Last("screen MenuUI/JoinCode"));
        Assert.False(File.Exists(room));
        Assert.False(NetworkManager.Singleton.IsListening);
        // A second leave with no session must complete synchronously and raise Changed zero times.
        int changes = 0;
        Action count = () => changes++;
        WatchoutSession.Changed += count;
        Assert.True(WatchoutSession.LeaveAsync().IsCompletedSuccessfully);
        WatchoutSession.Changed -= count;
        Assert.Equal(0, changes);
    }

    // A second player: the example in its own process, on the same rooms folder, recording what it prints.
    Process Hal(List<string> said)
    {
        // The child inherits this process's environment, including ROOMS_DIR, so it sees the same
        // rooms; it gets its own prefs file so its name and role stay separate.
        var start = new ProcessStartInfo("dotnet", $"\"{Path.Combine(AppContext.BaseDirectory, "Example.dll")}\" MainMenu")
            { RedirectStandardInput = true, RedirectStandardOutput = true, UseShellExecute = false };
        start.Environment["PLAYERPREFS_FILE"] = Path.Combine(Dir, "hal.json");
        Process hal = Process.Start(start);
        // Output events arrive on another thread, so said is read and written only under its lock.
        hal.OutputDataReceived += (_, e) => { if (e.Data != null) lock (said) said.Add(e.Data); };
        hal.BeginOutputReadLine();
        return hal;
    }

    [Fact]
    public void JoiningAfterTheStartLandsInTheGame()
    {
        Start("MainMenu");
        Type("name", "Tom");
        Click("Create");
        string code = WatchoutSession.Current.Code;
        Click("Start");
        Until(() => Scene == "Game");
        var said = new List<string>();
        using var hal = Hal(said);
        try
        {
            // Each line of input is one command to the child, in its own command syntax.
            hal.StandardInput.WriteLine($"type name Hal\ntype code {code}\nclick Join");
            hal.StandardInput.Flush();
            // The child has up to 30 s, covering process startup; the respawns label appears once
            // it has loaded the Game scene.
            Until(() => { lock (said) return said.Contains("screen GameUI/HiderRespawns/Label: Respawns"); }, 30);
        }
        finally
        {
            // Kill(true) ends the whole process tree, and being in finally means it runs even when
            // an assertion fails.
            hal.Kill(true);
            hal.WaitForExit();
        }
    }

    [Fact]
    public void TwoPlayersJoinReadyUpAndStartTogether()
    {
        var said = new List<string>();
        using var hal = Hal(said);
        try
        {
            void Tell(string commands) { hal.StandardInput.WriteLine(commands); hal.StandardInput.Flush(); }
            // mark hides earlier output from HalSays, so a line counts only if it arrived after
            // the latest mark.
            int mark = 0;
            bool HalSays(string line) { lock (said) return said.Skip(mark).Contains(line); }
            string Row(string field) => "screen MenuUI/Players/Row(Clone)/" + field;
            // The condition never holds, so this simply advances engine time; the result is
            // ignored.
            void Wait(float seconds) => EngineHost.RunUntil(() => false, seconds);

            // Hal is told to create its room before this process even loads a scene, so its code
            // must be read from its output.
            Tell("type name Hal\nclick Create");
            Start("MainMenu");
            string code = null;
            // The prefix "screen MenuUI/JoinCode: " is 24 characters; Length > 24 skips the empty
            // code line, and Substring(24) yields the code itself.
            Until(() => { lock (said) code = said.FirstOrDefault(l => l.StartsWith("screen MenuUI/JoinCode: ") && l.Length > 24)?.Substring(24); return code != null; }, 30);
            Type("name", "Tom");
            Type("code", code);
            Click("Join");
            Until(() => Roster() == "Hal Hider Host, Tom Hider Not ready" && HalSays(Row("Name: Tom")) && HalSays(Row("Ready: Not ready")));

            // Three Start clicks while Tom is not ready must all be refused: the scene stays
            // MainMenu and Hal never reaches the game.
            Tell("click Start\nwait 0.3\nclick Start\nwait 0.3\nclick Start");
            Wait(1.5f);
            Assert.Equal("MainMenu", Scene);
            Assert.False(HalSays("screen GameUI/HiderRespawns/Label: Respawns"));

            lock (said) mark = said.Count;
            Click("Ready");
            Assert.Equal("Hal Hider Host, Tom Hider Ready", Roster());
            Until(() => HalSays(Row("Ready: Ready")));
            lock (said) mark = said.Count;
            // Changing role also clears readiness, so Tom shows "Hunter Not ready" on both sides.
            Click("Role");
            Assert.Equal("Hal Hider Host, Tom Hunter Not ready", Roster());
            Until(() => HalSays(Row("Ready: Not ready")) && HalSays(Row("Role: Hunter")));
            Click("Role");
            Click("Ready");
            Assert.Equal("Hal Hider Host, Tom Hider Ready", Roster());
            // Hal clicks Start every 0.3 s, 40 times, about 12 s, so that a click lands after
            // Tom's readiness has reached the host.
            Tell(string.Concat(Enumerable.Repeat("wait 0.3\nclick Start\n", 40)));
            Until(() => Scene == "Game", 15);
            Assert.Equal(2, Avatars.Length);
            Assert.Single(Avatars, a => a.IsLocalAvatar);
            Vector3 gap = Avatars[0].transform.position - Avatars[1].transform.position;
            // The two spawned avatars stand 1.6 m apart in the horizontal plane, checked to two
            // decimals.
            Assert.Equal(1.6f, new Vector2(gap.x, gap.z).magnitude, 2);
            Until(() => HalSays("screen GameUI/HiderRespawns/Label: Respawns"));
        }
        finally
        {
            hal.Kill(true);
            hal.WaitForExit();
        }
    }
}
