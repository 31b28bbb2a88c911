using System.Text.Json;
using System.Text.RegularExpressions;
using Qualetro.Modules.Security.Domain.Enums;
using Qualetro.Modules.Security.Domain.Scanning;

namespace Qualetro.Modules.Security.Infrastructure.Services.Scanners;

/// <summary>
/// Broken authentication: each read operation whose specification names a security scheme is
/// called without any credentials; a success status is a finding. Path parameters get the
/// value <c>1</c>.
/// </summary>
public sealed partial class BrokenAuthenticationScanner : ISecurityScanner
{
    public string Id => "broken-authentication";
    public string OwaspCategory => "API2:2023";
    public string DisplayName => "Broken authentication";
    public Severity DefaultSeverity => Severity.High;
    public PersonaRequirement PersonaRequirement => PersonaRequirement.None;
    public bool RequiresWriteMethods => false;

    public async Task<IReadOnlyList<SecurityFindingDraft>> ScanAsync(ScanContext context, CancellationToken ct)
    {
        var targets = context.Endpoints
            .Where(e => e.RequiresAuthentication && e.Method is "GET" or "HEAD")
            .ToList();
        var drafts = new List<SecurityFindingDraft>();
        for (var i = 0; i < targets.Count; i++)
        {
            var endpoint = targets[i];
            context.Progress.Report(new ScanProgress(Id, i, targets.Count, endpoint.Path));
            var url = new Uri(context.BaseUri, PathParameter().Replace(endpoint.Path, "1").TrimStart('/'));
            using var request = new HttpRequestMessage(new HttpMethod(endpoint.Method), url);
            var response = await context.HttpClient.SendAsync(request, ct, captureBody: false);
            if (!response.IsSuccessStatusCode)
                continue;

            var evidence = JsonSerializer.Serialize(new
            {
                request = response.RawRequestForEvidence,
                response = response.RawResponseForEvidence,
                credentialsSent = false,
            });
            drafts.Add(new SecurityFindingDraft(
                Id, OwaspCategory, DefaultSeverity, Confidence.High,
                $"{endpoint.Method} {endpoint.Path} answers without credentials",
                $"The specification requires authentication for {endpoint.Method} {endpoint.Path}, but a request without credentials got HTTP {(int)response.StatusCode!}.",
                endpoint.Path, endpoint.Method, endpoint.Id, "AUTH-001", evidence,
                $"curl -i -X {endpoint.Method} '{url}'", "unauthenticated-success"));
        }
        context.Progress.Report(new ScanProgress(Id, targets.Count, targets.Count));
        return drafts;
    }

    [GeneratedRegex(@"\{[^}/]+\}")]
    private static partial Regex PathParameter();
}
