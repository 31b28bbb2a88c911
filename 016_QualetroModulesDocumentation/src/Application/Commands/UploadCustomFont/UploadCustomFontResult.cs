namespace Qualetro.Modules.Documentation.Application.Commands.UploadCustomFont;

/// <summary>
/// Result of uploading a custom font for a documentation site.
/// </summary>
/// <param name="FontUrl">The public URL of the uploaded font file.</param>
public record UploadCustomFontResult(string FontUrl);
