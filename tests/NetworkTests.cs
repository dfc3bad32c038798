/*
 * Game-scene networking tests, mostly with this process as host and a Harness peer playing the
 * other machine. The peer sends named messages and logs what it hears. Fields follow the spec
 * strings: a pose is an id, a role byte (0 makes a hider and 1 a hunter, as the avatar types
 * asserted here show), then floats for position and facing. The local avatar is always reported
 * under the id "local". The tests cover pose and jump relay, hits and kills, replayed shots,
 * overlays requested while their canvas is inactive, client respawn through the host, the respawn
 * pool running out, floodlight control and flashlight state for late joiners.
 */
using System.Globalization;
using System.Linq;
using Unity.Netcode.Transports.UTP;
using UnityEngine;
using Xunit;

public class NetworkTests : Harness
{
    [Fact]
    public void PosesTravelBothWays()
    {
        Start("Game", "hunter");
        var peer = Peer(Host(), P + "pose sbfffff", P + "jump sbb");
        // Position (1, 0, 3) and yaw 90 are checked below.
        Send(peer, P + "pose", "p2", (byte)0, 1f, 0f, 3f, 90f, 10f);
        Until(() => Avatar("p2") != null);
        WatchoutPlayerBase p2 = Avatar("p2");
        Assert.True(p2 is WatchoutPlayerHider && !p2.IsLocalAvatar);
        Assert.Equal(new Vector3(1f, 0f, 3f), p2.transform.position);
        Assert.Equal(90f, p2.transform.eulerAngles.y, 1);
        Hold(KeyCode.W, 0.5f);
        // In a heard pose, index 5 of the space-split entry is z; the wait ends once the local
        // hunter's reported z exceeds -3.5 after walking forward.
        Until(() => Heard.Any(h => h.StartsWith(P + "pose local 1 ") && float.Parse(h.Split(' ')[5], CultureInfo.InvariantCulture) > -3.5f));
        Press(KeyCode.Space);
        // Both a 0 and a 1 in the jump message's last byte must be heard after one press.
        Until(() => Got(P + "jump local 1 0") && Got(P + "jump local 1 1"));
    }

    [Fact]
    public void HunterBulletPassesShooterAndKillsHiderOnly()
    {
        // Scenes are registered by hand, and not through Start, so that the prefab can be edited
        // before the scene spawns the local hunter from it.
        ExampleScenes.Register("hunter");
        // The muzzle behind the shooter's back: every shot first crosses the shooter's own colliders.
        Prefab<ParticleSystem>(true).transform.localPosition = new Vector3(-0.25f, -0.5f, -1.3f);
        EngineHost.Start("Game");
        // This name is what the kill feed shows as the killer below.
        PlayerPrefs.SetString("watchguard.playername", "Ann");
        var peer = Peer(Host(), P + "health sbf", P + "kill ssi", P + "fire sbffffff");
        // A second hunter h2 at x 0, with hiders p2 at x -3 and p4 at x -5, all at z -1.
        Send(peer, P + "pose", "h2", (byte)1, 0f, 0f, -1f, 0f, 0f);
        Send(peer, P + "pose", "p2", (byte)0, -3f, 0f, -1f, 0f, 0f);
        Send(peer, P + "pose", "p4", (byte)0, -5f, 0f, -1f, 0f, 0f);
        Until(() => Avatar("p4") != null);
        Hold(KeyCode.Mouse0, 1f);
        Until(() => Got(P + "fire local 1 0 0.9 -5.8 "));
        // A fellow hunter takes no damage from the shots.
        Assert.Equal(100f, Avatar("h2").Health);
        WatchoutPlayerBase p2 = Avatar("p2");
        // A hit reported against p4 but carrying p2's collider leaves p2 untouched.
        Me.ActiveWeapon.NotifyHit(Avatar("p4"), p2.GetComponentInChildren<CapsuleCollider>(), default);
        Assert.Equal(100f, p2.Health);

        // Moving h2 aside and p2 to x 0 puts p2 in the line of fire.
        Send(peer, P + "pose", "h2", (byte)1, 5f, 0f, -1f, 0f, 0f);
        Send(peer, P + "pose", "p2", (byte)0, 0f, 0f, -1f, 0f, 0f);
        Until(() => p2.transform.position.x == 0f);
        // With the trigger held, each hit takes 30: 100, 70, 40, 10, then 0, each broadcast as a
        // health message before the kill.
        EngineHost.SetKey(KeyCode.Mouse0, true);
        Until(() => Got(P + "kill local p2 "));
        Assert.True(p2.IsDead);
        Assert.Equal(new[] { "70", "40", "10", "0" }, Heard.Where(h => h.StartsWith(P + "health p2 0 ")).Select(h => h.Split(' ')[3]));
        // p2 never sent a name, so the victim is shown as "Player".
        Assert.True(Saw("screen GameUI/KillFeed/KillRow/Killer: Ann") && Saw("screen GameUI/KillFeed/KillRow/Victim: Player"));
    }

    [Fact]
    public void ReplayedShotIsHeardButHurtsNobody()
    {
        Start("Game", "hider");
        var peer = Peer(Host());
        // A fire message from a remote hunter is played as a sound only, exactly once, with no
        // damage to the local hider.
        Send(peer, P + "fire", "h3", (byte)1, 0f, 1.4f, 0f, 0f, 0f, 1f);
        Until(() => Saw("sound shot"));
        Run(0.5f);
        Assert.Equal(100f, Me.Health);
        Assert.Equal(1, Count("sound shot"));
        // A remote hunter's own weapon, used here, facing this hider from 3 m: heard, but hurts nobody.
        Send(peer, P + "pose", "h3", (byte)1, 0f, 0f, 2f, 0f, 0f);
        Until(() => Avatar("h3").transform.position.z == 2f);
        // TryUse on a remote avatar's weapon reports success and plays a second shot sound, yet
        // the hider stays at 100.
        Assert.True(Avatar("h3").ActiveWeapon.TryUse(Avatar("h3"), true, true));
        Run(0.5f);
        Assert.Equal(100f, Me.Health);
        Assert.Equal(2, Count("sound shot"));
    }

    [Fact]
    public void OverlaysAskedForWhileTheirCanvasSleepsAreBuiltOnce()
    {
        Start("Game", "hunter");
        GameObject ui = GameObject.Find("GameUI");
        ui.SetActive(false);
        // The lives component and its label are removed while the canvas is inactive; the run lets
        // those destroys take effect before the overlays are requested.
        Object.Destroy(ui.GetComponent<UI_HiderLives>());
        Object.Destroy(ui.transform.Find("HiderRespawns").gameObject);
        Run(0.02f);
        UI_DeathScreen.Show();
        UI_HiderLives.SetCount(3);
        UI_KillFeed.Push("Ann", WatchoutRole.Hunter, "Bob", WatchoutRole.Hider, null);
        UI_HunterWin.Show(5f);
        ui.SetActive(true);
        // The death screen is hidden after the canvas wakes, so it must exist once but end up
        // inactive.
        UI_DeathScreen.Hide();
        Run(0.02f);
        foreach (string root in new[] { "DeathScreen", "HiderRespawns", "KillFeed", "HunterWin" })
            Assert.Single(ui.transform.Cast<Transform>(), t => t.name == root);
        Assert.False(ui.transform.Find("DeathScreen").gameObject.activeSelf);
        // The count of 3 set while the canvas slept must show once it is visible.
        Assert.Equal("screen GameUI/HiderRespawns/Label: 3", Last("screen GameUI/HiderRespawns/Label: "));
        Assert.True(Shown("Hunters win"));
    }

    [Fact]
    public void ClientHiderDiesAsksHostAndRespawnsAtSpawn()
    {
        Start("Game", "hider");
        // Here this process is the client and the peer created with port 0 is the host.
        Net = WatchoutNetwork.Ensure();
        var host = Peer(0, M + "respawn.request s");
        Net.GetComponent<UnityTransport>().SetConnectionData("127.0.0.1", host.GetComponent<UnityTransport>().ConnectionData.Port);
        Assert.True(Net.StartClient());
        // Walking away first makes the spawn position check below meaningful.
        Hold(KeyCode.S, 0.3f);
        Send(host, P + "health", "local", (byte)0, 0f);
        Until(() => Shown("You died"));
        Assert.True(Me.IsDead);
        // No respawn request may be sent during the first 2.5 s after death.
        Run(2.5f);
        Assert.False(Got(M + "respawn.request"));
        Until(() => Got(M + "respawn.request local"));
        // Messages carry used and remaining counts: (2, 8) then the older (1, 9); the label must
        // stay at 8, so a lower used count does not override a newer one.
        Send(host, M + "respawns", 2, 8);
        Send(host, M + "respawns", 1, 9);
        Send(host, M + "respawn.grant", "local");
        Until(() => !Me.IsDead);
        Assert.Equal("screen GameUI/HiderRespawns/Label: 8", Last("screen GameUI/HiderRespawns/Label: "));
        // The respawn lands at the spawn point, x 0 and z 5.
        Assert.Equal(new Vector2(0f, 5f), new Vector2(Me.transform.position.x, Me.transform.position.z));
        Assert.Equal(100f, Me.Health);
        Run(0.1f);
        // The death screen closes shortly after the respawn.
        Assert.EndsWith("(hidden)", Last("screen GameUI/DeathScreen"));
    }

    [Fact]
    public void RespawnPoolCountsDownThenHuntersWin()
    {
        Start("Game", "hunter");
        var peer = Peer(Host(), M + "respawns ii", M + "respawn.grant s", M + "hunterwin b");
        void Round()
        {
            // Health 100 brings p2 back alive before the next death, so each round is a fresh
            // kill.
            Send(peer, P + "health", "p2", (byte)0, 100f);
            Until(() => Avatar("p2")?.IsDead == false);
            Run(0.05f);
            Send(peer, P + "health", "p2", (byte)0, 0f);
            Send(peer, M + "respawn.request", "p2");
        }
        // Ten respawns drain the pool: for left = 9, the host must broadcast "respawns 1 9" and
        // have sent one grant; for left = 0, "respawns 10 0" and ten grants.
        for (int left = 9; left >= 0; left--)
        {
            Round();
            Until(() => Got($"{M}respawns {10 - left} {left}") && Heard.Count(h => h == M + "respawn.grant p2") == 10 - left);
        }
        Assert.True(Saw("screen GameUI/HiderRespawns/Label: 10") && Saw("screen GameUI/HiderRespawns/Label: 9"));
        Assert.Equal("screen GameUI/HiderRespawns/Label: 0", Last("screen GameUI/HiderRespawns/Label: "));
        Assert.False(Shown("Hunters win"));
        // An eleventh death with the pool empty gets no respawn and ends the round with a hunter
        // win.
        Round();
        Until(() => Got(M + "hunterwin"));
        Assert.True(Shown("Hunters win"));
    }

    [Fact]
    public void FloodlightAimsWithinLimitsAndIsHeldByOneAtATime()
    {
        Start("Game", "hunter");
        var light = Object.FindFirstObjectByType<WatchoutFloodlight>();
        Transform top = light.transform.Find("Top");
        // A signed angle in -180..180, so a yaw of -10 reads as -10 and not 350.
        float Yaw() => Mathf.DeltaAngle(0f, top.localEulerAngles.y);
        // Turning first (90 units gives 180°, checked below) faces the player toward the light so
        // E can take it.
        Mouse(90, 0);
        Press(KeyCode.E);
        Assert.True(light.IsControlled);
        Mouse(10, -5);
        // While controlling, mouse input aims the light at 2° per unit: dx 10 gives yaw 20 and dy
        // -5 gives pitch 10, while the player's own facing stays at 180.
        Assert.Equal(20f, Yaw(), 1);
        Assert.Equal(10f, Mathf.DeltaAngle(0f, top.Find("FloodlightAim").localEulerAngles.x), 1);
        Assert.Equal(180f, Mathf.Abs(Mathf.DeltaAngle(0f, Me.transform.eulerAngles.y)), 1);
        Mouse(200, -50);
        // Another 400° of yaw and 100° of pitch are clamped to the limits of 120 and 40.
        Assert.Equal(120f, Yaw(), 1);
        Assert.Equal(40f, Mathf.DeltaAngle(0f, top.Find("FloodlightAim").localEulerAngles.x), 1);
        Press(KeyCode.E);
        Assert.False(light.IsControlled);

        var peer = Peer(Host());
        // Fields: light name, player id, an action byte, yaw and pitch. After p3 sends 1 the local
        // press is refused; after p3 sends 0 it succeeds. Byte 2 carries an aim.
        Send(peer, Flood, "Floodlight", "p3", (byte)1, 0f, 0f);
        Send(peer, Flood, "Floodlight", "p3", (byte)2, 30f, 5f);
        Until(() => Mathf.Abs(Yaw() - 30f) < 0.1f);
        Press(KeyCode.E);
        Assert.False(light.IsControlled);
        Send(peer, Flood, "Floodlight", "p3", (byte)0, 0f, 0f);
        Send(peer, Flood, "Floodlight", "p3", (byte)2, -10f, 0f);
        Until(() => Mathf.Abs(Yaw() + 10f) < 0.1f);
        Press(KeyCode.E);
        Assert.True(light.IsControlled);
    }

    [Fact]
    public void FlashlightReachesPeersAndLateJoiners()
    {
        Start("Game", "hunter");
        ushort port = Host();
        var peer = Peer(port, P + "flashlight sbb");
        Press(KeyCode.F);
        Assert.True(Me.FlashlightOn);
        Until(() => Got(P + "flashlight local 1 1"));
        Send(peer, P + "flashlight", "p2", (byte)0, (byte)1);
        // A remote avatar's flashlight state is applied locally and relayed to the peer under p2's
        // id.
        Until(() => Avatar("p2")?.FlashlightOn == true && Got(P + "flashlight p2 0 1"));
        Heard.Clear();
        // Heard is cleared first, so the current states heard afterwards can only come from this
        // late-joining peer.
        Peer(port, P + "flashlight sbb");
        Until(() => Got(P + "flashlight local 1 1") && Got(P + "flashlight p2 0 1"));
    }
}
