using MediatR;
using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.Identity.Application.Commands.Scim.CreateScimGroup;
using Qualetro.Modules.Identity.Contracts;
using Qualetro.Modules.Identity.Contracts.Dtos;
using Qualetro.Modules.Identity.Domain.Entities;
using Qualetro.Modules.Identity.Infrastructure.Data;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Exceptions;

namespace Qualetro.Modules.Identity.Infrastructure.Handlers.Scim;

/// <summary>
/// Creates a SCIM Group and optionally pushes its initial members.
/// </summary>
public class CreateScimGroupCommandHandler : ICommandHandler<CreateScimGroupCommand, ScimGroupResource>
{
    /// <summary>
    /// The handler keeps the base URL provider, which is used to build resource locations for the
    /// SCIM group it returns.
    /// </summary>
    private readonly IdentityDbContext _dbContext;
    private readonly IScimBaseUrlProvider _baseUrlProvider;
    private readonly ISecurityAuditService _auditService;

    public CreateScimGroupCommandHandler(
        IdentityDbContext dbContext,
        IScimBaseUrlProvider baseUrlProvider,
        ISecurityAuditService auditService)
    {
        _dbContext = dbContext;
        _baseUrlProvider = baseUrlProvider;
        _auditService = auditService;
    }
}
