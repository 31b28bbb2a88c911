/*
 * Answers a version comparison query by handing its organization, project, specification, source
 * and target version ids and the user id straight to the change classifier.
 */
using MediatR;
using Qualetro.Modules.ApiDesign.Application.Queries.ClassifyVersionChanges;
using Qualetro.Modules.ApiDesign.Contracts.Dtos;
using Qualetro.Modules.ApiDesign.Infrastructure.Services;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.ApiDesign.Infrastructure.Handlers;

public class ClassifyVersionChangesQueryHandler(ISpecChangeClassifier classifier)
    : IQueryHandler<ClassifyVersionChangesQuery, VersionComparisonResultDto>
{
    /// <summary>
    /// The classifier's task is returned without awaiting it, so the result and any exception come
    /// from that task unchanged.
    /// </summary>
    public Task<VersionComparisonResultDto> Handle(ClassifyVersionChangesQuery request, CancellationToken cancellationToken)
    {
        return classifier.ClassifyAsync(
            request.OrganizationId,
            request.ProjectPublicId,
            request.SpecPublicId,
            request.SourceVersionId,
            request.TargetVersionId,
            request.UserId,
            cancellationToken);
    }
}
