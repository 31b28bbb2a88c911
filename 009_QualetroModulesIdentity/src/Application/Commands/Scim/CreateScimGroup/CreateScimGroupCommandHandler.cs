/*
 * Passes the slug and request unchanged to IScimGroupWriteService.CreateAsync and returns its
 * resource. Any validation or persistence happens in that service, not here.
 */
using MediatR;

using Qualetro.Modules.Identity.Application.Services.Scim;
using Qualetro.Modules.Identity.Contracts.Dtos;

namespace Qualetro.Modules.Identity.Application.Commands.Scim.CreateScimGroup;

public sealed class CreateScimGroupCommandHandler(IScimGroupWriteService writes) : IRequestHandler<CreateScimGroupCommand, ScimGroupResource>
{
    public async Task<ScimGroupResource> Handle(CreateScimGroupCommand request, CancellationToken cancellationToken)
    {
        return await writes.CreateAsync(request.OrganizationSlug, request.Request, cancellationToken);
    }
}
