/*
 * Drives a game scene through a test harness with simulated keys, mouse motion and network
 * messages, then checks avatar spawning, movement, weapon ammo, round end and ammo pickup.
 * Assertions read avatar and weapon state plus events the harness records, such as "sound shot".
 */
using System.Diagnostics;
using UnityEngine;
using Xunit;

public class PlayerTests : Harness
{
    [Fact]
    public void SoloAvatarTakesSoloRoleAtItsSpawn()
    {
        foreach (string role in new[] { "hunter", "hider" })
        {
            // Resetting per role gives each pass a fresh scene, so exactly one avatar should
            // exist.
            EngineHost.Reset();
            Start("Game", role);
            WatchoutPlayerBase me = Assert.Single(Avatars);
            Transform spawn = GameObject.Find(role == "hunter" ? "HunterSpawnPoint" : "HiderSpawnPoint").transform;
            Assert.Equal(role == "hunter", me is WatchoutPlayerHunter);
            Assert.Equal(role == "hunter" ? "Hunter" : "Hider", me.name);
            Assert.True(me.IsLocalAvatar);
            // Only x and z are compared; height is left out.
            Assert.Equal(new Vector2(spawn.position.x, spawn.position.z), new Vector2(me.transform.position.x, me.transform.position.z));
            Assert.Equal(spawn.rotation, me.transform.rotation);
        }
    }

    [Fact]
    public void KeysAndMouseMoveTurnAndJump()
    {
        Start("Game", "hunter");
        Transform me = Me.transform;
        Hold(KeyCode.W, 0.5f);
        Assert.InRange(me.position.z, -3f, -2.5f);
        Mouse(20, 0);
        // A 20-unit horizontal move should give a 40 degree yaw, checked to one decimal place.
        Assert.Equal(40f, me.eulerAngles.y, 1);
        Mouse(0, -100);
        // A 100-unit vertical move overshoots, so the pitch is expected to stop at 80.
        Assert.Equal(80f, Me.LookPitch);
        Press(KeyCode.Space);
        Assert.False(Me.IsGrounded);
        float top = 0f;
        // Tracks the peak height while waiting for the landing.
        Until(() => { top = Mathf.Max(top, me.position.y); return Me.IsGrounded; });
        Assert.InRange(top, 0.9f, 1.2f);
        Assert.True(Saw("sound jump") && Saw("sound land"));
    }

    [Fact]
    public void WeaponFiresEmptiesReloadsAndSemiFiresOncePerPress()
    {
        Start("Game", "hunter");
        WatchoutWeapon gun = Me.ActiveWeapon;
        Hold(KeyCode.Mouse0, 1f);
        Assert.True(gun.SpreadDegrees > 5f);
        Run(1f);
        Assert.Equal(0.1f, gun.SpreadDegrees, 3);
        // The 30 counted shots include those from the first hold, so the magazine holds 30 in
        // total.
        Hold(KeyCode.Mouse0, 4f);
        Assert.Equal(0, gun.Magazine);
        Assert.Equal(30, Count("sound shot"));
        Press(KeyCode.R);
        Assert.True(Saw("sound reload"));
        // The reload is still running after 0.3 s and done by 1.2 s, leaving 60 in reserve.
        Run(0.3f);
        Assert.Equal(0, gun.Magazine);
        Run(0.9f);
        Assert.Equal((30, 60), (gun.Magazine, gun.Reserve));

        EngineHost.Reset();
        ExampleScenes.Register("hunter");
        // The scene is rebuilt with the prefab's "automatic" flag off, so a held button fires once
        // (29) and each new press fires once more (28).
        EngineHost.Set(Prefab<WatchoutWeapon>(true), "automatic", false);
        EngineHost.Start("Game");
        Hold(KeyCode.Mouse0, 1f);
        Assert.Equal(29, Me.ActiveWeapon.Magazine);
        Press(KeyCode.Mouse0);
        Assert.Equal(28, Me.ActiveWeapon.Magazine);
    }

    [Fact]
    public void HiderAtGoalWinsThenAllReturnToMainMenu()
    {
        Start("Game", "hider");
        EngineHost.SetKey(KeyCode.W, true);
        Until(() => Shown("Hiders win"));
        // Timing starts once the win message shows; the menu should follow 4.5 to 6.5 s later.
        var clock = Stopwatch.StartNew();
        EngineHost.SetKey(KeyCode.W, false);
        Until(() => Scene == "MainMenu", 8f);
        Assert.InRange(clock.Elapsed.TotalSeconds, 4.5, 6.5);
    }

    [Fact]
    public void AmmoBoxRefillsOnlyTheLocalHunter()
    {
        Start("Game", "hunter");
        WatchoutWeapon gun = Me.ActiveWeapon;
        Hold(KeyCode.Mouse0, 0.5f);
        Assert.InRange(gun.Magazine, 1, 28);
        // Moving right for 0.8 s reaches the ammo box, which refills to 30.
        Hold(KeyCode.D, 0.8f);
        Assert.Equal(30, gun.Magazine);

        var peer = Peer(Host());
        Send(peer, P + "pose", "h2", (byte)1, 0f, 0f, -8f, 0f, 0f);
        Until(() => Avatar("h2") != null);
        WatchoutWeapon other = Avatar("h2").ActiveWeapon;
        // The remote hunter "h2" is set to 5 rounds, then posed at the box.
        EngineHost.Set(other, "magazine", 5);
        Send(peer, P + "pose", "h2", (byte)1, 3f, 0f, -5f, 0f, 0f);
        // Waits until the pose is applied, then gives 0.1 s for a pickup that must not happen.
        Until(() => Avatar("h2").transform.position.x == 3f);
        Run(0.1f);
        Assert.Equal(5, other.Magazine);
    }
}
