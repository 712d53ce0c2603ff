namespace GalvaDex.RobloxMode
{
    /// <summary>Where the weapon HUD sits: following the weapon (0) or fixed at the screen's bottom right.</summary>
    internal enum HudModeKind
    {
        Weapon,
        Screen
    }
}
