/// <summary>
/// Adds nothing to WatchoutPlayerBase; OnShotHit in WatchoutWeapon damages only this type.
/// </summary>
public class WatchoutPlayerHider : WatchoutPlayerBase
{
}
