/*
 * Stores an uploaded WOFF2 font for a documentation and records its relative URL as the custom
 * font or, when IsCodeFont is set, as the custom code font. Handle resolves the project, loads the
 * matching non-deleted documentation and buffers the stream. It rejects empty files, files over 2
 * MB and files that do not start with the WOFF2 signature. It then cleans the client's file name
 * with SanitizeFileName, uploads the bytes under that name and saves the URL. Unlike branding
 * assets, the stored name comes from the client, so two uploads with the same cleaned name map to
 * the same URL.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.Documentation.Application.Commands.UploadCustomFont;
using Qualetro.Modules.Documentation.Infrastructure.Data;
using Qualetro.Modules.Documentation.Infrastructure.Portal;
using Qualetro.Modules.Projects.Infrastructure.Data;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Exceptions;

namespace Qualetro.Modules.Documentation.Infrastructure.Handlers;

public class UploadCustomFontCommandHandler : ICommandHandler<UploadCustomFontCommand, UploadCustomFontResult>
{
    private const int MaxFontSizeBytes = 2_097_152; // 2MB

    private readonly DocumentationDbContext _dbContext;
    private readonly ProjectsDbContext _projectsDbContext;
    private readonly IPortalBlobStorageService _blobStorageService;

    public UploadCustomFontCommandHandler(
        DocumentationDbContext dbContext,
        ProjectsDbContext projectsDbContext,
        IPortalBlobStorageService blobStorageService)
    {
        _dbContext = dbContext;
        _projectsDbContext = projectsDbContext;
        _blobStorageService = blobStorageService;
    }

    public async Task<UploadCustomFontResult> Handle(
        UploadCustomFontCommand request,
        CancellationToken cancellationToken)
    {
        var projectId = await _projectsDbContext.RequireProjectIdAsync(request.ProjectPublicId, cancellationToken);

        var documentation = await _dbContext.Documentations
            .Where(d => d.PublicId == request.DocumentationPublicId && d.ProjectId == projectId && !d.IsDeleted)
            .FirstOrDefaultAsync(cancellationToken);

        if (documentation is null)
            throw new NotFoundException("Documentation not found.", "DOCUMENTATION_NOT_FOUND");

        using var memoryStream = new MemoryStream();
        await request.FontFileStream.CopyToAsync(memoryStream, cancellationToken);
        var fileBytes = memoryStream.ToArray();

        if (fileBytes.Length == 0)
            throw ValidationException.ForProperty("File", "Font file is empty.");

        // The limit is 2,097,152 bytes, and a file of exactly that size passes. The signature
        // check that follows also rejects files of one to three bytes through its length guard.
        if (fileBytes.Length > MaxFontSizeBytes)
            throw ValidationException.ForProperty("File",
                "Font file exceeds the maximum allowed size of 2 MB.");

        // Validate WOFF2 magic bytes: "wOF2" (0x77 0x4F 0x46 0x32)
        if (fileBytes.Length < 4 ||
            fileBytes[0] != Woff2MagicBytes[0] ||
            fileBytes[1] != Woff2MagicBytes[1] ||
            fileBytes[2] != Woff2MagicBytes[2] ||
            fileBytes[3] != Woff2MagicBytes[3])
            throw ValidationException.ForProperty("File",
                "Invalid font format. Only WOFF2 (.woff2) files are supported.");

        // Sanitize filename to prevent path traversal and ensure safe paths
        var sanitizedFileName = SanitizeFileName(request.FileName);

        await _blobStorageService.UploadFontAsync(
            request.DocumentationPublicId,
            sanitizedFileName,
            fileBytes,
            cancellationToken);

        var relativeFontUrl = $"/assets/fonts/{sanitizedFileName}";

        // IsCodeFont selects which of the two font URLs is replaced; the other keeps its value.
        if (request.IsCodeFont)
        {
            documentation.SetCustomCodeFontUrl(relativeFontUrl);
        }
        else
        {
            documentation.SetCustomFontUrl(relativeFontUrl);
        }

        documentation.SetModified(request.UserId);
        await _dbContext.SaveChangesAsync(cancellationToken);

        return new UploadCustomFontResult(relativeFontUrl);
    }

    // WOFF2 magic bytes: "wOF2" (0x77, 0x4F, 0x46, 0x32)
    private static readonly byte[] Woff2MagicBytes = { 0x77, 0x4F, 0x46, 0x32 };

    /// <summary>
    /// Path.GetFileName drops any directory part, each character other than a letter, digit, '-',
    /// '_' or '.' becomes '_', and .woff2 is appended when missing. For example "../fonts/My
    /// Font.ttf" becomes "My Font.ttf", then "My_Font.ttf", then "My_Font.ttf.woff2"; an empty name
    /// becomes ".woff2".
    /// </summary>
    internal static string SanitizeFileName(string fileName)
    {
        // Strip path traversal and invalid characters
        var safeName = Path.GetFileName(fileName);
        // char.IsLetterOrDigit accepts any Unicode letter or digit, so non-ASCII letters pass
        // through unchanged.
        var sanitized = new string(safeName.Select(c => char.IsLetterOrDigit(c) || c == '-' || c == '_' || c == '.' ? c : '_').ToArray());

        // Ensure .woff2 extension
        if (!sanitized.EndsWith(".woff2", StringComparison.OrdinalIgnoreCase))
            sanitized += ".woff2";

        return sanitized;
    }
}
