using UnityEngine;

/// <summary>Full-screen "Hiders win" banner over the game's UI for the given seconds.</summary>
public class UI_HiderWin : UI_WinBanner
{
    protected override string Message => "Hiders win";
    protected override Color Background => new Color(0.03f, 0.3f, 0.16f, 0.9f);   // Deep forest green.
    protected override Color TextColor => new Color(0.8f, 1f, 0.85f, 1f);

    public static void Show(float seconds)
    {
        Show<UI_HiderWin>(seconds);
    }
}
