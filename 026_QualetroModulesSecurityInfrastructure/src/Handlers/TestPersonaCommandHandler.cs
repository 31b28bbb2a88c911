using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.Projects.Infrastructure.Data;
using Qualetro.Modules.Security.Application.Commands.TestPersona;
using Qualetro.Modules.Security.Contracts.Dtos;
using Qualetro.Modules.Security.Domain.Scanning;
using Qualetro.Modules.Security.Infrastructure.Data;
using Qualetro.Modules.Testing.Contracts;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Exceptions;
using Qualetro.Shared.Security;

namespace Qualetro.Modules.Security.Infrastructure.Handlers;

/// <summary>
/// Probes the environment's <c>ProbePath</c> once with the persona's credentials, through the
/// scanners' guarded transport. Success is a 2xx answer.
/// </summary>
public sealed class TestPersonaCommandHandler(
    SecurityDbContext dbContext, ProjectsDbContext projectsDbContext, ITestingModule testingModule, IHttpScanClient httpScanClient)
    : ICommandHandler<TestPersonaCommand, PersonaTestResultDto>
{
    public async Task<PersonaTestResultDto> Handle(TestPersonaCommand request, CancellationToken cancellationToken)
    {
        // The path is appended to the base URL, so it must start with '/' to join the base as one
        // path.
        if (string.IsNullOrWhiteSpace(request.ProbePath) || !request.ProbePath.StartsWith('/'))
            throw ValidationException.ForProperty("ProbePath", "The probe path must start with '/'.");
        var projectId = await projectsDbContext.RequireProjectIdAsync(request.ProjectPublicId, request.OrganizationId, cancellationToken);
        var persona = await dbContext.Personas.AsNoTracking()
            .FirstOrDefaultAsync(p => p.PublicId == request.PersonaPublicId && p.ProjectId == projectId, cancellationToken)
            ?? throw new NotFoundException("Persona", request.PersonaPublicId);
        var environment = await projectsDbContext.Environments.AsNoTracking()
            .FirstOrDefaultAsync(e => e.PublicId == request.EnvironmentPublicId && e.ProjectId == projectId, cancellationToken)
            ?? throw new NotFoundException("Environment", request.EnvironmentPublicId);
        // Trailing slashes on the base are trimmed, so a base ending in "/api/" plus "/health"
        // gives "/api/health". A null base URL leaves only the path, which is not absolute and
        // fails here.
        if (!Uri.TryCreate(environment.BaseUrl?.TrimEnd('/') + request.ProbePath, UriKind.Absolute, out var url))
            throw ValidationException.ForProperty("EnvironmentPublicId", $"The environment '{environment.Name}' has no base URL.");

        var auth = await testingModule.ResolveAuthForRequestAsync(persona.EncryptedAuthConfigJson, environment.Id, cancellationToken);
        // Auth query parameters are added after any query the probe path already carries. They are
        // joined with '&', with keys and values escaped.
        if (auth?.QueryParams.Count > 0)
            url = new Uri(url + (url.Query.Length > 0 ? "&" : "?")
                + string.Join("&", auth.QueryParams.Select(q => $"{Uri.EscapeDataString(q.Key)}={Uri.EscapeDataString(q.Value)}")));
        using var probe = new HttpRequestMessage(HttpMethod.Get, url);
        // Headers go in without validation. A header that still cannot be added is skipped, since
        // the return value is ignored.
        foreach (var header in auth?.Headers ?? new Dictionary<string, string>())
            probe.Headers.TryAddWithoutValidation(header.Key, header.Value);

        // The client is configured for this single probe with the environment's read-only guard
        // before anything is sent.
        httpScanClient.Configure(1, 0, ReadOnlyTargetGuard.ForEnvironment(environment.IsReadOnly, environment.Name));
        // The body is not captured. Only the status, transport error and elapsed time are
        // reported.
        var response = await httpScanClient.SendAsync(probe, cancellationToken, captureBody: false);
        // The reported URL is cut at the path, so auth query values are not echoed back.
        return new PersonaTestResultDto(response.IsSuccessStatusCode, (int?)response.StatusCode, url.GetLeftPart(UriPartial.Path),
            response.TransportErrorMessage, (long)response.Elapsed.TotalMilliseconds);
    }
}
