using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.ApiDesign.Application.Commands.UpdateSchema;

/// <summary>
/// UPDATE SCHEMA komutu.
///
/// Güncelleme esnasında iyimser kilitleme (Optimistic Concurrency) uygulanır.
/// Frontend'den gelen <see cref="ExpectedRowVersion"/> ile veritabanındaki aktüel RowVersion eşleşmezse işlem iptal edilir.
/// </summary>
[RequireProjectAccess(TeamProjectRole.Editor)]
[RequirePermission("specs:write")]
public record UpdateSchemaCommand(
    long OrganizationId,
    Guid ProjectPublicId,
    Guid SpecPublicId,
    Guid VersionPublicId,
    Guid SchemaPublicId,
    string Name,
    string JsonSchema,
    string? Description,
    long ModifierUserId,
    byte[] ExpectedRowVersion) : ICommand<ConcurrencyResult>, IProjectScoped;
