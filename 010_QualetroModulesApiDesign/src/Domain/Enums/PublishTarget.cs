namespace Qualetro.Modules.ApiDesign.Domain.Enums;

/// <summary>
/// Where a version is published to.
/// </summary>
public enum PublishTarget
{
    Internal,
    Public,

    /// <summary>
    /// Publish to internal only, with intent that the version can later be exported / shared.
    /// </summary>
    ExportOnly,
}
