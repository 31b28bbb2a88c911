namespace Qualetro.Modules.Documentation.Application.Commands.UploadBrandingAsset;

/// <summary>
/// Result of uploading a branding asset.
/// </summary>
/// <param name="AssetUrl">The public URL of the uploaded asset.</param>
public record UploadBrandingAssetResult(string AssetUrl);
