using Qualetro.Shared.Exceptions;

namespace Qualetro.Modules.Identity.Infrastructure.Handlers;

/// <summary>
/// Shared checks of the logo and avatar uploads: the file is read up to its size limit, and its
/// type is taken from its leading bytes (PNG, JPEG, GIF or WebP), not from the declared content
/// type. SVG is not accepted, since the blobs are served publicly from the storage account.
/// </summary>
internal static class ImageUploadValidation
{
    public sealed record ValidatedImage(byte[] Bytes, string Extension, string ContentType);

    public static async Task<ValidatedImage> ReadAsync(
        Stream fileStream, long declaredSize, long maxSizeBytes, CancellationToken cancellationToken)
    {
        if (declaredSize > maxSizeBytes)
            throw TooLarge(maxSizeBytes);

        // Reads at most one byte past the limit, so a stream longer than its declared size is
        // still caught without buffering all of it.
        using var buffer = new MemoryStream();
        var chunk = new byte[81920];
        int read;
        while ((read = await fileStream.ReadAsync(chunk, cancellationToken)) > 0)
        {
            buffer.Write(chunk, 0, read);
            if (buffer.Length > maxSizeBytes)
                throw TooLarge(maxSizeBytes);
        }

        var bytes = buffer.ToArray();
        if (bytes.Length == 0)
            throw new ValidationException("The image file is empty.", "FILE_EMPTY");

        var format = Detect(bytes)
            ?? throw new ValidationException("Unsupported image format. Allowed: PNG, JPEG, GIF, WebP.", "INVALID_FILE_TYPE");

        return new ValidatedImage(bytes, format.Extension, format.ContentType);
    }

    private static ValidationException TooLarge(long maxSizeBytes)
        => new($"The image exceeds the maximum allowed size of {maxSizeBytes / 1024} KB.", "FILE_TOO_LARGE");

    private static (string Extension, string ContentType)? Detect(byte[] b)
    {
        if (b.Length >= 8 && b[0] == 0x89 && b[1] == 0x50 && b[2] == 0x4E && b[3] == 0x47
            && b[4] == 0x0D && b[5] == 0x0A && b[6] == 0x1A && b[7] == 0x0A)
            return (".png", "image/png");

        if (b.Length >= 3 && b[0] == 0xFF && b[1] == 0xD8 && b[2] == 0xFF)
            return (".jpg", "image/jpeg");

        if (b.Length >= 6 && b[0] == (byte)'G' && b[1] == (byte)'I' && b[2] == (byte)'F' && b[3] == (byte)'8'
            && (b[4] == (byte)'7' || b[4] == (byte)'9') && b[5] == (byte)'a')
            return (".gif", "image/gif");

        if (b.Length >= 12 && b[0] == (byte)'R' && b[1] == (byte)'I' && b[2] == (byte)'F' && b[3] == (byte)'F'
            && b[8] == (byte)'W' && b[9] == (byte)'E' && b[10] == (byte)'B' && b[11] == (byte)'P')
            return (".webp", "image/webp");

        return null;
    }

    /// <summary>
    /// The blob name of a URL this service stored in <paramref name="containerName"/>, or null for
    /// an empty URL or one that points elsewhere (for example an Auth0 profile picture).
    /// </summary>
    public static string? OwnBlobName(string? url, string containerName)
    {
        if (string.IsNullOrEmpty(url) || !Uri.TryCreate(url, UriKind.Absolute, out var uri))
            return null;

        var segments = uri.AbsolutePath.Trim('/').Split('/');
        // Azurite-style URLs carry the account name before the container.
        return segments.Length >= 2 && segments[^2] == containerName ? segments[^1] : null;
    }
}
