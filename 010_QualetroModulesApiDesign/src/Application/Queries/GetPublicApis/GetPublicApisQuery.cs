using MediatR;
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;
using Qualetro.Modules.ApiDesign.Contracts.Dtos;

namespace Qualetro.Modules.ApiDesign.Application.Queries.GetPublicApis;

/// <summary>
/// Public catalog listing of published specs.
/// <para>
/// <b>No auth required</b> — anonymous reads are intentional.
/// </para>
/// </summary>
[AllowAnonymousRequest("Public docs portal: lists only published specs with PublishTarget=Public.")]
public record GetPublicApisQuery(
    int Skip = 0,
    int Take = 20) : IQuery<PublicApiListDto>;
