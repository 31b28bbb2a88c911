using SixLabors.ImageSharp;
using SixLabors.ImageSharp.Formats.Webp;
using SixLabors.ImageSharp.Processing;

namespace Qualetro.Modules.Documentation.Infrastructure.Portal;

/// <summary>
/// Shrinks raster documentation images before upload: images wider than
/// <see cref="MaxWidth"/> are scaled down, and the result is re-encoded as WebP when that is
/// smaller than the input.
/// </summary>
public static class DocImageOptimizer
{
    /// <summary>Widest image kept as uploaded; wider ones are scaled to this width.</summary>
    public const int MaxWidth = 2400;

    /// <summary>WebP quality for photos (JPEG input); PNG input is encoded losslessly.</summary>
    private const int LossyQuality = 82;

    /// <summary>The stored image: its bytes, format and pixel size.</summary>
    public sealed record OptimizedImage(byte[] Bytes, ImageAssetFormat Format, int Width, int Height);

    /// <summary>
    /// Returns null when the bytes do not decode. Otherwise returns the smaller of the original
    /// and the re-encoded image (a resized image is always re-encoded).
    /// </summary>
    public static OptimizedImage? Optimize(byte[] bytes, ImageAssetFormat format)
    {
        Image image;
        try
        {
            image = Image.Load(bytes);
        }
        catch (Exception ex) when (ex is UnknownImageFormatException or InvalidImageContentException or NotSupportedException)
        {
            return null;
        }

        using (image)
        {
            var resized = false;
            if (image.Width > MaxWidth)
            {
                image.Mutate(x => x.Resize(MaxWidth, 0));
                resized = true;
            }

            using var output = new MemoryStream();
            image.Save(output, new WebpEncoder
            {
                FileFormat = format.Extension == "png" ? WebpFileFormatType.Lossless : WebpFileFormatType.Lossy,
                Quality = LossyQuality,
            });
            var encoded = output.ToArray();

            if (!resized && encoded.Length >= bytes.Length)
                return new OptimizedImage(bytes, format, image.Width, image.Height);

            return new OptimizedImage(encoded, ImageAssetValidation.WebP, image.Width, image.Height);
        }
    }
}
