/*
 * Returned after an image upload: the image URL and pixel width and height, each of which may be
 * null.
 */
namespace Qualetro.Modules.Documentation.Application.Commands.UploadDocImage;

public record UploadDocImageResult(
    string ImageUrl,
    int? Width,
    int? Height
);
