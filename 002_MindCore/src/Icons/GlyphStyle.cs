namespace Mind.Core.Icons;

/// <summary>Un estilo de emoji.</summary>
public sealed record EmojiStyle(string Id, string Name, string Description);

/// <summary>Un grosor de icono.</summary>
public sealed record IconWeight(string Id, string Name);
