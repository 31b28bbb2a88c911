/*
 * Six kinds of branding asset; Logo, listed first, is value zero.
 */
namespace Qualetro.Modules.Documentation.Application.Commands.UploadBrandingAsset;

public enum BrandingAssetKind
{
    Logo,
    Favicon,
    OgImage,
    LogoDark,
    BackgroundImage,
    BackgroundImageDark,
}
