/*
 * Declares AuthConfig conversion to and from JSON strings, with encrypting variants, plus masking
 * secrets, restoring them from a stored config, and detecting literal secrets.
 */
using Qualetro.Modules.Testing.Domain.ValueObjects;

namespace Qualetro.Modules.Testing.Infrastructure.Services;

public interface IAuthConfigSerializer
{
    string Serialize(AuthConfig config);
    AuthConfig Deserialize(string json);
    string SerializeAndEncrypt(AuthConfig config);
    AuthConfig DeserializeAndDecrypt(string json);
    AuthConfig MaskSecrets(AuthConfig config);
    AuthConfig UnmaskSecrets(AuthConfig incoming, AuthConfig stored);
    bool HasLiteralSecret(AuthConfig config);
}
