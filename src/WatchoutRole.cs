/// <summary>The side a player plays on.</summary>
public enum WatchoutRole
{
    Hider,
    Hunter
}
