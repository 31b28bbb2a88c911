using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.Projects.Infrastructure.Data;
using Qualetro.Modules.Security.Application.Queries.ExportFindingsSarif;
using Qualetro.Modules.Security.Application.Services;
using Qualetro.Modules.Security.Domain.Enums;
using Qualetro.Modules.Security.Infrastructure.Data;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.Security.Infrastructure.Handlers;

/// <summary>
/// The project's findings as a SARIF 2.1.0 log: one rule per guidance entry (or scanner when a
/// finding has none), one result per finding, located by its operation, with its fingerprint.
/// </summary>
public sealed class ExportFindingsSarifQueryHandler(
    SecurityDbContext dbContext, ProjectsDbContext projectsDbContext, IGuidanceLibrary guidanceLibrary)
    : IQueryHandler<ExportFindingsSarifQuery, string>
{
    public async Task<string> Handle(ExportFindingsSarifQuery request, CancellationToken cancellationToken)
    {
        var projectId = await projectsDbContext.RequireProjectIdAsync(request.ProjectPublicId, request.OrganizationId, cancellationToken);
        var query = dbContext.Findings.AsNoTracking().Where(f => f.ProjectId == projectId);
        if (request.Status is { } status)
            query = query.Where(f => f.Status == status);
        // Most severe first, then by Id, so findings of equal severity keep the same order from
        // one export to the next.
        var findings = await query.OrderByDescending(f => f.Severity).ThenBy(f => f.Id).ToListAsync(cancellationToken);

        // A rule id is GuidanceId, or else ScannerId. This is the same expression as each result's
        // ruleId, so every result points at a listed rule. Distinct keeps one rule per id.
        var rules = findings.Select(f => f.GuidanceId ?? f.ScannerId).Distinct().Select(id =>
        {
            // An id with no guidance entry, such as a scanner id, gets the id itself as text,
            // empty help and a null helpUri.
            var guidance = guidanceLibrary.GetById(id);
            return new JsonObject
            {
                ["id"] = id,
                ["shortDescription"] = new JsonObject { ["text"] = guidance?.Title ?? id },
                ["help"] = new JsonObject { ["text"] = guidance?.Remediation ?? "" },
                ["helpUri"] = guidance?.References.FirstOrDefault(),
            };
        });
        // Method and Path join into the location name, for example "GET /users/{id}"; a null part
        // prints empty. The fingerprint goes under a versioned key, so SARIF tools can match a
        // result to the same finding across exports.
        var results = findings.Select(f => new JsonObject
        {
            ["ruleId"] = f.GuidanceId ?? f.ScannerId,
            ["level"] = Level(f.Severity),
            ["message"] = new JsonObject { ["text"] = $"{f.Title}. {f.Description}" },
            ["locations"] = new JsonArray(new JsonObject
            {
                ["logicalLocations"] = new JsonArray(new JsonObject
                {
                    ["fullyQualifiedName"] = $"{f.Method} {f.Path}",
                    ["kind"] = "function",
                }),
            }),
            ["partialFingerprints"] = new JsonObject { ["qualetroFindingFingerprint/v1"] = f.Fingerprint },
            ["properties"] = new JsonObject
            {
                ["findingId"] = f.PublicId.ToString(),
                ["status"] = f.Status.ToString(),
                ["severity"] = f.Severity.ToString(),
                ["owaspCategory"] = f.OwaspCategory,
            },
        });
        var log = new JsonObject
        {
            ["$schema"] = "https://json.schemastore.org/sarif-2.1.0.json",
            ["version"] = "2.1.0",
            ["runs"] = new JsonArray(new JsonObject
            {
                ["tool"] = new JsonObject
                {
                    ["driver"] = new JsonObject { ["name"] = "Qualetro Security", ["rules"] = new JsonArray([.. rules]) },
                },
                ["results"] = new JsonArray([.. results]),
            }),
        };
        // The whole log is built and returned as one indented string held in memory.
        return log.ToJsonString(new JsonSerializerOptions { WriteIndented = true });
    }

    /// <summary>
    /// Critical and High become errors and Medium a warning. Every other severity, including any
    /// member added later, becomes a note.
    /// </summary>
    private static string Level(Severity severity) => severity switch
    {
        Severity.Critical or Severity.High => "error",
        Severity.Medium => "warning",
        _ => "note",
    };
}
