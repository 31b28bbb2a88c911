using MediatR;

namespace Qualetro.Shared.CQRS;

/// <summary>A request that reads state and returns <typeparamref name="TResult"/>.</summary>
public interface IQuery<out TResult> : IRequest<TResult>
{
}
