using UnityEngine;

/// <summary>A device that takes the player's mouse while it is controlled.</summary>
public interface IWatchoutMouseDevice
{
    void OnMouseControl(Vector2 delta);

    void OnMouseControlEnd();
}
