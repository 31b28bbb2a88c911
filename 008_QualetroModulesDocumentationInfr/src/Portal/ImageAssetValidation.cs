using System.Buffers.Binary;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Linq;
using Qualetro.Shared.Exceptions;

namespace Qualetro.Modules.Documentation.Infrastructure.Portal;

/// <summary>An accepted image format: file extension (without dot) and HTTP content type.</summary>
public readonly record struct ImageAssetFormat(string Extension, string ContentType);

/// <summary>
/// Checks uploaded branding and documentation images by their bytes, not by the client's
/// Content-Type: detects the format from magic bytes, strips active content from SVG and reads
/// pixel dimensions from the headers.
/// </summary>
public static partial class ImageAssetValidation
{
    public static readonly ImageAssetFormat Png = new("png", "image/png");
    public static readonly ImageAssetFormat Jpeg = new("jpg", "image/jpeg");
    public static readonly ImageAssetFormat Gif = new("gif", "image/gif");
    public static readonly ImageAssetFormat WebP = new("webp", "image/webp");
    public static readonly ImageAssetFormat Svg = new("svg", "image/svg+xml");
    public static readonly ImageAssetFormat Ico = new("ico", "image/x-icon");

    /// <summary>Returns null when the bytes are none of PNG, JPEG, GIF, WebP, ICO or SVG.</summary>
    public static ImageAssetFormat? DetectImageFormat(byte[] bytes)
    {
        ReadOnlySpan<byte> b = bytes;
        if (b.StartsWith((ReadOnlySpan<byte>)[0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A])) return Png;
        if (b.StartsWith((ReadOnlySpan<byte>)[0xFF, 0xD8, 0xFF])) return Jpeg;
        if (b.StartsWith("GIF87a"u8) || b.StartsWith("GIF89a"u8)) return Gif;
        if (b.Length >= 12 && b.StartsWith("RIFF"u8) && b.Slice(8, 4).SequenceEqual("WEBP"u8)) return WebP;
        if (b.StartsWith((ReadOnlySpan<byte>)[0x00, 0x00, 0x01, 0x00]) && b.Length >= 6 && BinaryPrimitives.ReadUInt16LittleEndian(b[4..]) > 0) return Ico;
        if (LooksLikeSvg(bytes)) return Svg;
        return null;
    }

    private static bool LooksLikeSvg(byte[] bytes)
    {
        // Only the head of the document is inspected: an XML prolog, comments or a doctype may
        // precede the root element.
        var head = Encoding.UTF8.GetString(bytes, 0, Math.Min(bytes.Length, 4096)).TrimStart('\uFEFF').TrimStart();
        return (head.StartsWith('<')) && SvgRootRegex().IsMatch(head);
    }

    [GeneratedRegex(@"<svg[\s>]", RegexOptions.IgnoreCase)]
    private static partial Regex SvgRootRegex();

    /// <summary>
    /// Removes everything from an SVG that can run script: script and foreignObject elements,
    /// on* event attributes and javascript:/data: links (data:image/* is kept). Malformed markup
    /// is rejected.
    /// </summary>
    public static byte[] SanitizeSvg(byte[] svgBytes)
    {
        XDocument doc;
        try
        {
            using var stream = new MemoryStream(svgBytes);
            using var reader = XmlReader.Create(stream, new XmlReaderSettings
            {
                DtdProcessing = DtdProcessing.Prohibit,
                XmlResolver = null,
            });
            doc = XDocument.Load(reader);
        }
        catch (XmlException)
        {
            throw ValidationException.ForProperty("File", "The SVG file is not well-formed XML.");
        }

        doc.Descendants()
            .Where(e => e.Name.LocalName.Equals("script", StringComparison.OrdinalIgnoreCase)
                        || e.Name.LocalName.Equals("foreignObject", StringComparison.OrdinalIgnoreCase))
            .ToList()
            .ForEach(e => e.Remove());

        foreach (var element in doc.Descendants().ToList())
        {
            foreach (var attribute in element.Attributes().ToList())
            {
                var name = attribute.Name.LocalName;
                if (name.StartsWith("on", StringComparison.OrdinalIgnoreCase))
                {
                    attribute.Remove();
                    continue;
                }

                if (name.Equals("href", StringComparison.OrdinalIgnoreCase) && IsUnsafeLink(attribute.Value))
                    attribute.Remove();
            }
        }

        using var output = new MemoryStream();
        using (var writer = XmlWriter.Create(output, new XmlWriterSettings { Encoding = new UTF8Encoding(false) }))
        {
            doc.Save(writer);
        }
        return output.ToArray();
    }

    private static bool IsUnsafeLink(string value)
    {
        // Control characters and whitespace inside the scheme are ignored by browsers, so they are
        // removed before the scheme is compared.
        var compact = new string(value.Where(c => !char.IsWhiteSpace(c) && !char.IsControl(c)).ToArray());
        return compact.StartsWith("javascript:", StringComparison.OrdinalIgnoreCase)
               || compact.StartsWith("vbscript:", StringComparison.OrdinalIgnoreCase)
               || (compact.StartsWith("data:", StringComparison.OrdinalIgnoreCase)
                   && !compact.StartsWith("data:image/", StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Reads pixel width and height from the image header (PNG, JPEG, GIF, WebP) or from the SVG
    /// root's width/height or viewBox. Null when they cannot be read.
    /// </summary>
    public static (int Width, int Height)? TryReadDimensions(byte[] bytes)
    {
        try
        {
            var format = DetectImageFormat(bytes);
            if (format is null) return null;
            var result = format.Value.Extension switch
            {
                "png" => ReadPng(bytes),
                "jpg" => ReadJpeg(bytes),
                "gif" => ReadGif(bytes),
                "webp" => ReadWebP(bytes),
                "svg" => ReadSvg(bytes),
                _ => null
            };
            return result is { Width: > 0, Height: > 0 } ? result : null;
        }
        catch (Exception ex) when (ex is ArgumentOutOfRangeException or IndexOutOfRangeException or XmlException or FormatException)
        {
            return null;
        }
    }

    private static (int Width, int Height)? ReadPng(byte[] b)
        => b.Length >= 24 ? ((int)BinaryPrimitives.ReadUInt32BigEndian(b.AsSpan(16)), (int)BinaryPrimitives.ReadUInt32BigEndian(b.AsSpan(20))) : null;

    private static (int Width, int Height)? ReadGif(byte[] b)
        => b.Length >= 10 ? (BinaryPrimitives.ReadUInt16LittleEndian(b.AsSpan(6)), BinaryPrimitives.ReadUInt16LittleEndian(b.AsSpan(8))) : null;

    private static (int Width, int Height)? ReadJpeg(byte[] b)
    {
        var i = 2;
        while (i + 9 < b.Length)
        {
            if (b[i] != 0xFF) { i++; continue; }
            var marker = b[i + 1];
            // Standalone markers carry no length.
            if (marker is 0xD8 or 0x01 or (>= 0xD0 and <= 0xD7)) { i += 2; continue; }
            var length = BinaryPrimitives.ReadUInt16BigEndian(b.AsSpan(i + 2));
            // SOF0..SOF15 except DHT (C4), JPG (C8) and DAC (CC) hold the frame size.
            if (marker is >= 0xC0 and <= 0xCF and not 0xC4 and not 0xC8 and not 0xCC)
                return (BinaryPrimitives.ReadUInt16BigEndian(b.AsSpan(i + 7)), BinaryPrimitives.ReadUInt16BigEndian(b.AsSpan(i + 5)));
            i += 2 + length;
        }
        return null;
    }

    private static (int Width, int Height)? ReadWebP(byte[] b)
    {
        if (b.Length < 30) return null;
        var chunk = Encoding.ASCII.GetString(b, 12, 4);
        return chunk switch
        {
            // Lossy: 14-bit width/height after the 3-byte frame tag and start code.
            "VP8 " => (BinaryPrimitives.ReadUInt16LittleEndian(b.AsSpan(26)) & 0x3FFF, BinaryPrimitives.ReadUInt16LittleEndian(b.AsSpan(28)) & 0x3FFF),
            // Lossless: 14-bit width-1 and height-1 packed after the signature byte.
            "VP8L" => ((int)(BinaryPrimitives.ReadUInt32LittleEndian(b.AsSpan(21)) & 0x3FFF) + 1,
                       (int)((BinaryPrimitives.ReadUInt32LittleEndian(b.AsSpan(21)) >> 14) & 0x3FFF) + 1),
            // Extended: 24-bit canvas width-1 and height-1.
            "VP8X" => ((b[24] | b[25] << 8 | b[26] << 16) + 1, (b[27] | b[28] << 8 | b[29] << 16) + 1),
            _ => null
        };
    }

    private static (int Width, int Height)? ReadSvg(byte[] b)
    {
        using var stream = new MemoryStream(b);
        using var reader = XmlReader.Create(stream, new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null });
        var root = XDocument.Load(reader).Root;
        if (root is null) return null;

        var width = ParseLength((string?)root.Attribute("width"));
        var height = ParseLength((string?)root.Attribute("height"));
        if (width is > 0 && height is > 0) return ((int)Math.Round(width.Value), (int)Math.Round(height.Value));

        var viewBox = ((string?)root.Attribute("viewBox"))?.Split([' ', ','], StringSplitOptions.RemoveEmptyEntries);
        if (viewBox is { Length: 4 }
            && double.TryParse(viewBox[2], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var w)
            && double.TryParse(viewBox[3], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var h))
            return ((int)Math.Round(w), (int)Math.Round(h));
        return null;
    }

    /// <summary>Plain numbers and px values only; percentages and other units are not pixel sizes.</summary>
    private static double? ParseLength(string? value)
    {
        if (string.IsNullOrWhiteSpace(value)) return null;
        var v = value.Trim();
        if (v.EndsWith("px", StringComparison.OrdinalIgnoreCase)) v = v[..^2];
        return double.TryParse(v, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var d) ? d : null;
    }
}
