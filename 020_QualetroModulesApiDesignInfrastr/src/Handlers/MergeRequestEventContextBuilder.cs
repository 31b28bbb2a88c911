/*
 * Flattens a merge request entity and a caller-supplied source branch name into an event context
 * record, copying identity, title, change counts, conflict count and breaking-change flag
 * unchanged.
 */
using System.Text.Json;
using Qualetro.Modules.ApiDesign.Domain.Entities;
using Qualetro.Modules.ApiDesign.Domain.Events;

namespace Qualetro.Modules.ApiDesign.Infrastructure.Handlers;

internal static class MergeRequestEventContextBuilder
{
    /// <summary>
    /// Status is sent as camelCase text from its enum name, so a member named InReview yields
    /// "inReview".
    /// </summary>
    public static MergeRequestEventContext Build(MergeRequest mr, string sourceBranchName) =>
        new(
            MergeRequestPublicId: mr.PublicId,
            Title: mr.Title,
            SourceBranchName: sourceBranchName,
            NewStatus: JsonNamingPolicy.CamelCase.ConvertName(mr.Status.ToString()),
            EndpointsAdded: mr.EndpointsAdded,
            EndpointsModified: mr.EndpointsModified,
            EndpointsRemoved: mr.EndpointsRemoved,
            SchemasAdded: mr.SchemasAdded,
            SchemasModified: mr.SchemasModified,
            SchemasRemoved: mr.SchemasRemoved,
            ConflictCount: mr.ConflictCount,
            HasBreakingChanges: mr.HasBreakingChanges);
}
