/*
 * Finds a test data set by public id among sets not yet deleted, marks it deleted and modified by
 * the deleting user, and saves both changes.
 */
using Microsoft.EntityFrameworkCore;
using MediatR;
using Qualetro.Modules.Testing.Application.Commands.DeleteTestDataSet;
using Qualetro.Modules.Testing.Domain.Entities;
using Qualetro.Modules.Testing.Infrastructure.Data;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Exceptions;

namespace Qualetro.Modules.Testing.Infrastructure.Handlers;

public class DeleteTestDataSetCommandHandler : ICommandHandler<DeleteTestDataSetCommand>
{
    private readonly TestingDbContext _dbContext;

    public DeleteTestDataSetCommandHandler(TestingDbContext dbContext)
    {
        _dbContext = dbContext;
    }

    public async Task Handle(DeleteTestDataSetCommand request, CancellationToken cancellationToken)
    {
        var dataSet = await _dbContext.TestDataSets
            .FirstOrDefaultAsync(d => d.PublicId == request.TestDataSetPublicId && !d.IsDeleted, cancellationToken);

        // Missing and already deleted data sets are treated alike, so a second delete request
        // fails with this error.
        if (dataSet == null)
        {
            throw new NotFoundException("Test data set not found.", "DATA_SET_NOT_FOUND");
        }

        dataSet.Delete(request.DeleterUserId);
        // Delete and SetModified receive the same user id and are written in one save.
        dataSet.SetModified(request.DeleterUserId);
        await _dbContext.SaveChangesAsync(cancellationToken);
    }
}
