/*
 * Contract that wraps a documentation public id into a token string with a lifetime and reads the
 * id back, following the try pattern.
 */
namespace Qualetro.Modules.Documentation.Infrastructure.Portal;

public interface IPreviewTokenService
{
    string Protect(Guid documentationPublicId, TimeSpan lifetime);
    bool TryUnprotect(string token, out Guid documentationPublicId);
}
