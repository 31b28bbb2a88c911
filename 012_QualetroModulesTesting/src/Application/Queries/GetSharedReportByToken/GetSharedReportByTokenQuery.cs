/*
 * Query record asking for a shared test report view by its share token, marked to run without an
 * authenticated caller.
 */
using MediatR;
using Qualetro.Modules.Testing.Contracts.Dtos;
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.Testing.Application.Queries.GetSharedReportByToken;

/// <summary>
/// CallerOrganizationId defaults to null, so an anonymous caller can leave it out.
/// </summary>
[AllowAnonymousRequest("Shared test report: access gated by unguessable share token.")]
public record GetSharedReportByTokenQuery(
    string ShareToken,
    long? CallerOrganizationId = null
) : IQuery<SharedReportViewDto>;
