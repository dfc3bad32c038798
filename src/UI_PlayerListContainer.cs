/*
 * Builds the player list as child rows under this object: each CreatePlayerEntry call instantiates
 * one prefab row from the player's session data, and Clear destroys every child row.
 */
using Unity.Services.Multiplayer;
using UnityEngine;

public class UI_PlayerListContainer : MonoBehaviour
{
    [SerializeField] private UI_Player UiPlayerPrefab;

    public void CreatePlayerEntry(IReadOnlyPlayer player, bool isHost)
    {
        var newPlayer = Instantiate(UiPlayerPrefab, transform);
        newPlayer.playerName.text = WatchoutSession.DisplayNameOf(player);
        newPlayer.playerRole.text = WatchoutSession.RoleLabel(WatchoutSession.RoleOf(player));
        // The host row shows Host instead of a ready state, so IsReady is not read for it.
        newPlayer.playerReady.text = isHost
            ? "Host"
            : WatchoutSession.IsReady(player) ? "Ready" : "Not ready";
    }

    public void Clear()
    {
        foreach (Transform child in transform)
        {
            // Destroy is deferred until frame end, so rows stay children until then.
            Destroy(child.gameObject);
        }
    }
}
