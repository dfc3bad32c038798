using UnityEngine;

/// <summary>Full-screen "Hunters win" banner over the game's UI for the given seconds.</summary>
public class UI_HunterWin : UI_WinBanner
{
    protected override string Message => "Hunters win";
    protected override Color Background => new Color(0.35f, 0.04f, 0.02f, 0.9f);   // Dark blood red.
    protected override Color TextColor => new Color(1f, 0.85f, 0.6f, 1f);

    public static void Show(float seconds)
    {
        Show<UI_HunterWin>(seconds);
    }
}
