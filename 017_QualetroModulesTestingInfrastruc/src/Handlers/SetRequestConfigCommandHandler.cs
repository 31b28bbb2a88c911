/*
 * Creates or replaces the HTTP request configuration of one test case and returns it as a
 * RequestConfigDetailDto. The test case is loaded by public id with its config and non-deleted
 * headers, and no match ends the call with NotFoundException. Inside one transaction an existing
 * config is updated in place, or a new one is inserted and saved first so its Id exists for the
 * header rows. After commit, the live headers are reloaded and mapped into the response in Order
 * sequence.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.Testing.Application.Commands.SetRequestConfig;
using Qualetro.Modules.Testing.Contracts.Dtos;
using Qualetro.Modules.Testing.Domain.Entities;
using Qualetro.Modules.Testing.Infrastructure.Data;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Exceptions;
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Qualetro.Modules.Testing.Infrastructure.Handlers;

public class SetRequestConfigCommandHandler : ICommandHandler<SetRequestConfigCommand, RequestConfigDetailDto>
{
    private readonly TestingDbContext _dbContext;

    public SetRequestConfigCommandHandler(TestingDbContext dbContext) => _dbContext = dbContext;

    public async Task<RequestConfigDetailDto> Handle(SetRequestConfigCommand request, CancellationToken cancellationToken)
    {
        // Load the test case with existing request config and headers
        var testCase = await _dbContext.TestCases
            .Include(tc => tc.RequestConfig)
                .ThenInclude(rc => rc!.Headers.Where(h => !h.IsDeleted))
            .FirstOrDefaultAsync(tc => tc.PublicId == request.TestCasePublicId, cancellationToken);

        if (testCase is null)
        {
            throw new NotFoundException("Test case not found.", "TEST_CASE_NOT_FOUND");
        }

        // Assigned in both branches of the delegate, which is why the later uses can apply the
        // null-forgiving operator.
        RequestConfig? requestConfig = null;

        // Wrap the create-or-update in a transaction to avoid unique-constraint violations
        // when concurrent requests race on the same test case
        await _dbContext.Database.CreateExecutionStrategy().ExecuteAsync(async () =>
        {
            // await using disposes the transaction on every exit, so if an exception escapes
            // before CommitAsync, neither SaveChangesAsync call is kept.
            await using var tx = await _dbContext.Database.BeginTransactionAsync(cancellationToken);

            if (testCase.RequestConfig is not null)
            {
                requestConfig = testCase.RequestConfig;
                requestConfig.Update(
                    request.Method, request.Url, request.Body, request.ContentType,
                    request.TimeoutMs, request.PreRequestScript, request.PostResponseScript,
                    request.FollowRedirects, request.VerifySsl, request.UrlEncoding);
                requestConfig.SetModified(request.UserId);

                // Replace all headers: soft-delete existing, then add new ones
                if (request.Headers is not null)
                {
                    // Soft-delete all existing headers
                    foreach (var existing in requestConfig.Headers.ToList())
                    {
                        // A null Headers list leaves the current headers untouched, while an empty
                        // list soft-deletes them all and adds none; the loop walks a ToList
                        // snapshot so it is unaffected if Delete alters the collection.
                        existing.Delete(request.UserId);
                    }

                    // Add new headers
                    int order = 0;
                    // Order restarts at 0 and follows input position, so three supplied headers
                    // get 0, 1 and 2 whatever order the old ones had.
                    foreach (var headerInput in request.Headers)
                    {
                        var header = RequestHeader.Create(
                            requestConfig.Id, headerInput.Name, headerInput.Value,
                            headerInput.IsEnabled, order++);
                        header.SetCreated(request.UserId);
                        _dbContext.RequestHeaders.Add(header);
                    }
                }
            }
            else
            {
                // Create new request config
                requestConfig = RequestConfig.Create(
                    testCase.Id, request.Method, request.Url, request.Body, request.ContentType,
                    request.TimeoutMs, request.PreRequestScript, request.PostResponseScript,
                    request.FollowRedirects, request.VerifySsl, request.UrlEncoding);
                requestConfig.SetCreated(request.UserId);
                _dbContext.RequestConfigs.Add(requestConfig);

                // Save to get the RequestConfig ID before adding headers
                await _dbContext.SaveChangesAsync(cancellationToken);

                // The first save runs inside the same transaction, so a failure while adding
                // headers rolls the new config back as well.
                if (request.Headers is not null)
                {
                    int order = 0;
                    foreach (var headerInput in request.Headers)
                    {
                        var header = RequestHeader.Create(
                            requestConfig.Id, headerInput.Name, headerInput.Value,
                            headerInput.IsEnabled, order++);
                        header.SetCreated(request.UserId);
                        _dbContext.RequestHeaders.Add(header);
                    }
                }
            }

            await _dbContext.SaveChangesAsync(cancellationToken);
            await tx.CommitAsync(cancellationToken);
        });

        // Reload headers for the response
        await _dbContext.Entry(requestConfig!).Collection(rc => rc.Headers)
            .Query().Where(h => !h.IsDeleted)
            .LoadAsync(cancellationToken);

        // The explicit load above pulls non-deleted header rows from the database, but headers
        // soft-deleted in this call are still tracked in the collection, so this Where drops them
        // again before sorting by Order.
        var headerDtos = requestConfig!.Headers
            .Where(h => !h.IsDeleted)
            .OrderBy(h => h.Order)
            .Select(h => new RequestHeaderDto(h.PublicId, h.Name, h.Value, h.IsEnabled, h.Order))
            .ToList();

        return new RequestConfigDetailDto(
            Id: requestConfig.PublicId,
            Method: requestConfig.Method,
            Url: requestConfig.Url,
            Body: requestConfig.Body,
            ContentType: requestConfig.ContentType,
            TimeoutMs: requestConfig.TimeoutMs,
            PreRequestScript: requestConfig.PreRequestScript,
            PostResponseScript: requestConfig.PostResponseScript,
            Headers: headerDtos,
            CreatedAt: requestConfig.CreatedAt,
            ModifiedAt: requestConfig.ModifiedAt,
            FollowRedirects: requestConfig.FollowRedirects,
            VerifySsl: requestConfig.VerifySsl,
            UrlEncoding: requestConfig.UrlEncoding);
    }
}
