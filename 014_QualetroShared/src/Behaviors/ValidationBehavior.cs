/*
 * Runs every registered FluentValidation validator before the handler and throws the shared
 * ValidationException on any failure; with no validators, the request passes straight through.
 */
using FluentValidation;
using MediatR;
using Qualetro.Shared.Exceptions;
using ValidationException = Qualetro.Shared.Exceptions.ValidationException;

namespace Qualetro.Shared.Behaviors;

public class ValidationBehavior<TRequest, TResponse> : IPipelineBehavior<TRequest, TResponse>
{
    private readonly IEnumerable<IValidator<TRequest>> _validators;

    public ValidationBehavior(IEnumerable<IValidator<TRequest>> validators)
    {
        _validators = validators;
    }

    public async Task<TResponse> Handle(TRequest request, RequestHandlerDelegate<TResponse> next, CancellationToken cancellationToken)
    {
        if (!_validators.Any())
        {
            return await next();
        }

        var context = new ValidationContext<TRequest>(request);
        // All validators run concurrently on one shared context, and their failures are collected
        // together.
        var validationResults = await Task.WhenAll(_validators.Select(v => v.ValidateAsync(context, cancellationToken)));
        // Failures are grouped by property, so two messages on Name become one entry holding both.
        var errors = validationResults
            .SelectMany(r => r.Errors)
            .Where(f => f != null)
            .GroupBy(f => f.PropertyName, f => f.ErrorMessage)
            .ToDictionary(g => g.Key, g => g.ToArray());

        if (errors.Count != 0)
            throw new ValidationException(errors);

        return await next();
    }
}
