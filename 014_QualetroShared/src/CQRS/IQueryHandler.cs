using MediatR;

namespace Qualetro.Shared.CQRS;

/// <summary>Handles a <see cref="IQuery{TResult}"/>.</summary>
public interface IQueryHandler<in TQuery, TResult> : IRequestHandler<TQuery, TResult>
    where TQuery : IQuery<TResult>
{
}
