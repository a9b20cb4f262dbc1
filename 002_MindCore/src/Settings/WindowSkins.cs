/*
 * Keeps a fixed catalogue of window skins, each with a display name, a short description, which
 * side its buttons sit on and, for some, a bar height. Info looks a skin up in that list and falls
 * back to the first entry when the skin has none, so an unlisted value still gets usable settings.
 */
using System.Collections.Generic;
using System.Linq;

namespace Mind.Core.Settings;

/// <summary>Catálogo de pieles de ventana disponibles.</summary>
public static class WindowSkins
{
    /// <summary>Siempre existe: la del ventanal original.</summary>
    public const WindowSkin Default = WindowSkin.Mac;

    /// <summary>Botones que muestra la piel.</summary>
    public static WindowSkinInfo Info(WindowSkin skin)
        => All.FirstOrDefault(s => s.Skin == skin) ?? All[0];

    /// <summary>
    /// Info falls back to All[0], so Mac must stay first to match Default. Compact sets BarHeight
    /// to 34, and Native sets it to 0 with system-drawn buttons.
    /// </summary>
    public static readonly IReadOnlyList<WindowSkinInfo> All = new[]
    {
        new WindowSkinInfo(WindowSkin.Mac, "Mac",
            "Semáforo de colores a la izquierda.", WindowButtonsSide.Left),
        new WindowSkinInfo(WindowSkin.MacGraphite, "Grafito",
            "Semáforo en gris; se colorea al pasar el ratón.", WindowButtonsSide.Left),
        new WindowSkinInfo(WindowSkin.Windows11, "Windows 11",
            "Botones planos a la derecha, como las apps del sistema.", WindowButtonsSide.Right),
        new WindowSkinInfo(WindowSkin.Mica, "Mica",
            "Windows 11 con el fondo translúcido del sistema.", WindowButtonsSide.Right),
        new WindowSkinInfo(WindowSkin.Minimal, "Minimalista",
            "Sin botones hasta que acercas el ratón arriba.", WindowButtonsSide.Right),
        new WindowSkinInfo(WindowSkin.Compact, "Compacto",
            "Barra más baja y botones pequeños.", WindowButtonsSide.Right, BarHeight: 34),
        new WindowSkinInfo(WindowSkin.Pill, "Cápsula",
            "Los tres botones agrupados en una píldora flotante.", WindowButtonsSide.Right),
        new WindowSkinInfo(WindowSkin.Native, "Nativo",
            "La barra de título de Windows de toda la vida.", WindowButtonsSide.System, BarHeight: 0),
        new WindowSkinInfo(WindowSkin.Hybrid, "Híbrido",
            "Semáforo a la izquierda y botones discretos a la derecha.", WindowButtonsSide.Both),
    };
}
