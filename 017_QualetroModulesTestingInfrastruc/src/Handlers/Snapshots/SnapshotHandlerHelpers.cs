/*
 * Shared helpers for the snapshot handlers: id lookups against the projects database, JSON
 * conversion of recorded resources and warnings, mapping entities to list and detail DTOs, and a
 * guard on snapshot type. Every serialize and deserialize call uses the same camelCase,
 * non-indented options, so what recording writes is read back with the same property names. Bad
 * resource and warning JSON are handled differently: bad resource JSON raises a validation error,
 * while bad warnings and list counts fall back to empty or zero.
 */
using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.Projects.Domain.Entities;
using Qualetro.Modules.Projects.Infrastructure.Data;
using Qualetro.Modules.Testing.Contracts.Dtos;
using Qualetro.Modules.Testing.Domain.ValueObjects;
using Qualetro.Shared.Exceptions;
using System.Text.Json;

namespace Qualetro.Modules.Testing.Infrastructure.Handlers.Snapshots;

internal static class SnapshotHandlerHelpers
{
    /// <summary>
    /// Maximum number of snapshots a single project may hold. Enforced at the application
    /// layer (not at the DB level), so relaxing/raising this limit later is just a constant
    /// change here — no schema work needed.
    /// </summary>
    public const int MaxSnapshotsPerProject = 50;

    private static readonly JsonSerializerOptions ResourceJsonOptions = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        WriteIndented = false
    };

    /// <summary>
    /// Resolves an environment's internal ID from its public GUID, scoped to the project.
    /// </summary>
    public static async Task<long> ResolveEnvironmentIdAsync(
        ProjectsDbContext projectsDb, long projectId, Guid environmentPublicId, CancellationToken cancellationToken)
    {
        // Projecting to a nullable long lets a missing row come back as null instead of 0, so the
        // not-found case cannot be confused with a real id.
        var environmentId = await projectsDb.Environments.AsNoTracking()
            .Where(e => e.PublicId == environmentPublicId && e.ProjectId == projectId)
            .Select(e => (long?)e.Id)
            .FirstOrDefaultAsync(cancellationToken);
        if (environmentId == null)
        {
            throw new NotFoundException("Environment not found.", "ENVIRONMENT_NOT_FOUND");
        }

        return environmentId.Value;
    }

    /// <summary>Reverse lookup — a snapshot only stores the internal environment ID.</summary>
    public static async Task<Guid> GetEnvironmentPublicIdAsync(
        ProjectsDbContext projectsDb, long environmentId, CancellationToken cancellationToken)
    {
        // Unlike ResolveEnvironmentIdAsync, this lookup has no project filter and no not-found
        // check. An unmatched id returns the Guid default instead of throwing.
        return await projectsDb.Environments.AsNoTracking()
            .Where(e => e.Id == environmentId)
            .Select(e => e.PublicId)
            .FirstOrDefaultAsync(cancellationToken);
    }

    public static List<SnapshotResource> DeserializeResources(string json)
    {
        // Null or whitespace input and the literal empty array short-circuit to a new list. A JSON
        // null literal makes the deserializer return null, which also becomes an empty list.
        if (string.IsNullOrWhiteSpace(json) || json == "[]")
        {
            return new List<SnapshotResource>();
        }

        try
        {
            return JsonSerializer.Deserialize<List<SnapshotResource>>(json, ResourceJsonOptions)
                   ?? new List<SnapshotResource>();
        }
        catch (JsonException ex)
        {
            // Malformed stored state is reported as a validation error carrying the parser
            // message. DeserializeResources, and ToDetailDto through it, therefore fail on corrupt
            // data.
            throw new ValidationException(
                $"Invalid snapshot recorded state JSON: {ex.Message}",
                "SNAPSHOT_RECORDED_STATE_INVALID_JSON");
        }
    }

    public static string SerializeResources(IReadOnlyList<SnapshotResource> resources)
    {
        return JsonSerializer.Serialize(resources, ResourceJsonOptions);
    }

    public static string? SerializeWarnings(IReadOnlyList<string> warnings)
    {
        // An empty list is stored as null rather than "[]". DeserializeWarnings turns null back
        // into an empty array, so the round trip keeps the same meaning.
        return warnings.Count == 0 ? null : JsonSerializer.Serialize(warnings, ResourceJsonOptions);
    }

    public static IReadOnlyList<string> DeserializeWarnings(string? json)
    {
        if (string.IsNullOrWhiteSpace(json))
        {
            return Array.Empty<string>();
        }

        try
        {
            return JsonSerializer.Deserialize<List<string>>(json, ResourceJsonOptions)
                   ?? (IReadOnlyList<string>)Array.Empty<string>();
        }
        catch (JsonException)
        {
            // Unreadable warnings are dropped silently, so the detail view still loads.
            return Array.Empty<string>();
        }
    }

    public static SnapshotDto ToListDto(
        Domain.Entities.Snapshot snapshot, Guid environmentPublicId, Guid? baseSeedPublicId)
    {
        var resourceCount = 0;
        try
        {
            // Counts the array elements without building resource objects. "[{...},{...}]" gives
            // 2, while a non-array root or malformed JSON leaves the count at 0.
            using var doc = JsonDocument.Parse(snapshot.RecordedStateJson);
            if (doc.RootElement.ValueKind == JsonValueKind.Array)
            {
                resourceCount = doc.RootElement.GetArrayLength();
            }
        }
        catch (JsonException)
        {
            // Malformed stored JSON — report zero rather than failing the whole list.
        }

        return new SnapshotDto(
            snapshot.PublicId,
            snapshot.Name,
            snapshot.Description,
            snapshot.Type,
            environmentPublicId,
            baseSeedPublicId,
            resourceCount,
            snapshot.LastRestoredAt,
            snapshot.CreatedAt,
            snapshot.ModifiedAt);
    }

    public static SnapshotDetailDto ToDetailDto(
        Domain.Entities.Snapshot snapshot, Guid environmentPublicId, Guid? baseSeedPublicId)
    {
        // Only order, resource type, id, method and URL are copied into each resource DTO.
        var resources = DeserializeResources(snapshot.RecordedStateJson)
            .Select(r => new SnapshotResourceDto(r.Order, r.ResourceType, r.ResourceId, r.Method, r.Url))
            .ToList();

        return new SnapshotDetailDto(
            snapshot.PublicId,
            snapshot.Name,
            snapshot.Description,
            snapshot.Type,
            environmentPublicId,
            baseSeedPublicId,
            resources,
            DeserializeWarnings(snapshot.WarningsJson),
            snapshot.LastRestoredAt,
            snapshot.CreatedAt,
            snapshot.ModifiedAt);
    }

    /// <summary>
    /// Shared guard for restore — only logical snapshots are supported.
    /// </summary>
    public static void EnsureLogicalType(SnapshotType type)
    {
        if (type != SnapshotType.Logical)
        {
            throw new ValidationException(
                "DbAgent snapshots are not supported yet — they are scheduled for Phase 2.",
                "SNAPSHOT_DBAGENT_PHASE2");
        }
    }
}
