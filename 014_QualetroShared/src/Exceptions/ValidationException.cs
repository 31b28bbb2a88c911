namespace Qualetro.Shared.Exceptions;

/// <summary>
/// Exception thrown when request validation fails.
/// Maps to HTTP 400 Bad Request with validation error details.
/// </summary>
public class ValidationException : QualetroException
{
    /// <summary>
    /// Every constructor reports 400 with VALIDATION_FAILED, except the one that takes a custom
    /// code.
    /// </summary>
    private const int DefaultStatusCode = 400;
    private const string DefaultCode = "VALIDATION_FAILED";

    /// <summary>
    /// Gets the validation errors, keyed by property name.
    /// </summary>
    public IDictionary<string, string[]> Errors { get; }

    /// <summary>
    /// Creates a new validation exception with a message.
    /// </summary>
    /// <param name="message">The error message describing validation failure.</param>
    public ValidationException(string message)
        : base(message, DefaultCode, DefaultStatusCode)
    {
        // Errors is never null: message-only constructors assign an empty dictionary.
        Errors = new Dictionary<string, string[]>();
    }

    /// <summary>
    /// Creates a new validation exception with a message and custom error code.
    /// </summary>
    /// <param name="message">The error message describing validation failure.</param>
    /// <param name="code">The error code.</param>
    public ValidationException(string message, string code)
        : base(message, code, DefaultStatusCode)
    {
        Errors = new Dictionary<string, string[]>();
    }

    /// <summary>
    /// Creates a new validation exception with validation errors.
    /// </summary>
    /// <param name="errors">The validation errors, keyed by property name.</param>
    public ValidationException(IDictionary<string, string[]> errors)
        : base("One or more validation errors occurred.", DefaultCode, DefaultStatusCode,
               new Dictionary<string, object> { ["errors"] = errors })
    {
        // The same dictionary instance is also stored in Extensions under "errors", so later
        // changes to it show in both places.
        Errors = errors;
    }

    /// <summary>
    /// Creates a validation exception for a single property.
    /// </summary>
    /// <param name="propertyName">The name of the property that failed validation.</param>
    /// <param name="errorMessage">The validation error message.</param>
    /// <returns>A new <see cref="ValidationException"/> instance.</returns>
    public static ValidationException ForProperty(string propertyName, string errorMessage)
    {
        // ForProperty builds a one-entry dictionary holding a single message for the property.
        var errors = new Dictionary<string, string[]>
        {
            [propertyName] = [errorMessage]
        };
        return new ValidationException(errors);
    }
}
