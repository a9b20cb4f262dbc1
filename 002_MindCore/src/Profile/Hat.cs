namespace Mind.Core.Profile;

/// <summary>
/// Un sombrero para el icono: su dibujo (Phosphor) y su color, con el tamaño y la altura como fracción del
/// icono y el giro en grados.
/// </summary>
public sealed record Hat(string Id, string Name, string Icon, string Color)
{
    public double Size { get; init; } = 0.6;

    public double Lift { get; init; }

    public double Rotation { get; init; } = -8;
}
