/*
 * Holds the text fields one player-list row shows for a player.
 */
using TMPro;
using UnityEngine;

public class UI_Player : MonoBehaviour
{
    public TMP_Text playerName;
    public TMP_Text playerRole;
    public TMP_Text playerReady;
}
