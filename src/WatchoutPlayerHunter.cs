/// <summary>
/// Adds nothing to WatchoutPlayerBase; in WatchoutWeapon, only this type's shots deal damage.
/// </summary>
public class WatchoutPlayerHunter : WatchoutPlayerBase
{
}
