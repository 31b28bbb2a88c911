/*
 * Takes an AwsSigV4AuthConfig with the request's method, URL, body and existing headers, and
 * returns an AwsSigV4AuthConfig asynchronously.
 */
using Qualetro.Modules.Testing.Domain.ValueObjects;

namespace Qualetro.Modules.Testing.Infrastructure.Services;

public interface IAwsSigV4SignatureService
{
    Task<AwsSigV4AuthConfig> ComputeSignatureAsync(AwsSigV4AuthConfig config, string httpMethod, string requestUrl, string requestBody, Dictionary<string, string> existingHeaders);
}
