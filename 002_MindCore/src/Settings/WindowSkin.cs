namespace Mind.Core.Settings;

/// <summary>Las pieles de la ventana.</summary>
public enum WindowSkin
{
    Mac,
    MacGraphite,
    Windows11,
    Mica,
    Minimal,
    Compact,
    Pill,
    Native,
    Hybrid,
}

/// <summary>Dónde pone la piel los botones de la ventana.</summary>
public enum WindowButtonsSide
{
    Left,
    Right,
    System,
    Both,
}

/// <summary>Una piel: su nombre, sus botones y el alto de su barra (0: la dibuja el sistema).</summary>
public sealed record WindowSkinInfo(
    WindowSkin Skin,
    string Name,
    string Description,
    WindowButtonsSide Buttons,
    int BarHeight = 40);
