/*
 * Immutable query record asking for a read-only list of EnvironmentVerificationDto entries for one
 * project.
 */
using Qualetro.Modules.Testing.Contracts.Dtos;
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.Testing.Application.Queries.GetEnvironmentVerification;

/// <summary>
/// ProjectPublicId comes before OrganizationId here, unlike the other queries, so positional
/// construction must follow this order.
/// </summary>
[RequireProjectAccess]
[RequirePermission("tests:read")]
public record GetEnvironmentVerificationQuery(
    Guid ProjectPublicId,
    long OrganizationId) : IQuery<IReadOnlyList<EnvironmentVerificationDto>>, IProjectScoped;
