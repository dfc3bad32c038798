/// <summary>Something a player uses with the use key while looking at it.</summary>
public interface IWatchoutUsable
{
    void OnUsed(WatchoutPlayerBase user);
}
