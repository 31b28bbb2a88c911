using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.ApiDesign.Application.Commands.RecordMergeResolution;

/// <summary>
/// Action taken to resolve a flat/schema merge conflict.
/// </summary>
public enum ConflictResolutionAction
{
    /// <summary>
    /// The numeric values are explicit so the stored or serialized values stay fixed if members are
    /// reordered.
    /// </summary>
    KeepMine = 0,
    UseServer = 1,
    ApplyMerge = 2,
}
