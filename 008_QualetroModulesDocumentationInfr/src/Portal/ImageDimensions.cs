namespace Qualetro.Modules.Documentation.Infrastructure.Portal;

/// <summary>
/// Pixel width/height of a decoded image.
/// </summary>
public readonly record struct ImageDimensions(int Width, int Height);
