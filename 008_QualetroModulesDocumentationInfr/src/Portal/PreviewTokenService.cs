/*
 * Issues and checks expiring preview tokens that carry a documentation public id, using a
 * time-limited data protector bound to a fixed purpose string so tokens from protectors with other
 * purposes do not unprotect here. Protect stores the Guid as 32 hex digits together with the given
 * lifetime.
 */
using Microsoft.AspNetCore.DataProtection;

namespace Qualetro.Modules.Documentation.Infrastructure.Portal;

public class PreviewTokenService : IPreviewTokenService
{
    private const string Purpose = "Qualetro.Documentation.PortalPreview.v1";

    private readonly ITimeLimitedDataProtector _protector;

    public PreviewTokenService(IDataProtectionProvider dataProtectionProvider)
    {
        _protector = dataProtectionProvider.CreateProtector(Purpose).ToTimeLimitedDataProtector();
    }

    public string Protect(Guid documentationPublicId, TimeSpan lifetime)
        => _protector.Protect(documentationPublicId.ToString("N"), lifetime);

    /// <summary>
    /// Expired, tampered or foreign tokens throw CryptographicException and become false; a payload
    /// that is not an N-format Guid also returns false, leaving Guid.Empty.
    /// </summary>
    public bool TryUnprotect(string token, out Guid documentationPublicId)
    {
        documentationPublicId = Guid.Empty;
        try
        {
            var raw = _protector.Unprotect(token);
            return Guid.TryParseExact(raw, "N", out documentationPublicId);
        }
        catch (System.Security.Cryptography.CryptographicException)
        {
            return false;
        }
    }
}
