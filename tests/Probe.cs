using Xunit;
using UnityEngine;
public class Probe : Harness
{
    [Fact] public void A() { Start("Game", "hunter"); Assert.True(Avatars.Length == 1, string.Join("\n", Lines)); Run(0.5f); }
    [Fact] public void B() { Start("Game", "hider"); Assert.True(Avatars.Length == 1, string.Join("\n", Lines)); Run(0.5f); }
}
