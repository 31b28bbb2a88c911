/*
 * Result shapes for the spec-usage query: a flag, plus a read-only list of SpecUsageDto entries,
 * each naming a documentation version and its status.
 */
using Qualetro.Modules.Documentation.Domain.Enums;

namespace Qualetro.Modules.Documentation.Application.Queries.GetSpecUsageInDocs;

public record SpecUsageInDocsResult(
    bool IsUsedInDocs,
    IReadOnlyList<SpecUsageDto> Usages);

public record SpecUsageDto(
    Guid DocumentationPublicId,
    Guid VersionPublicId,
    int VersionNumber,
    string SnapshotVersionNumber,
    DocVersionStatus DocVersionStatus);
