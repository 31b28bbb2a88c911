using Qualetro.Modules.Testing.Contracts.Dtos;

namespace Qualetro.Modules.Testing.Infrastructure.Services.Snapshots;

/// <summary>
/// Return type for snapshot restores. The wire DTO
/// (<see cref="SnapshotRestoreResultDto"/>) is accompanied by
/// <see cref="ReRecordedStateJson"/>, the state re-recorded during the restore (if any),
/// and the warnings produced while re-recording.
/// </summary>
public sealed record SnapshotRestoreOutcome(
    SnapshotRestoreResultDto ResultDto,
    string? ReRecordedStateJson,
    string? ReRecordedWarningsJson = null);
