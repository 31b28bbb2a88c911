using MediatR;

namespace Qualetro.Shared.CQRS;

/// <summary>A request that changes state and returns nothing.</summary>
public interface ICommand : IRequest
{
}

/// <summary>A request that changes state and returns <typeparamref name="TResult"/>.</summary>
public interface ICommand<out TResult> : IRequest<TResult>
{
}
