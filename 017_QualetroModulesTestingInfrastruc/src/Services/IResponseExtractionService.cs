/*
 * Applies ResponseExtraction entries to a response's status code, headers and body, and returns
 * the extracted values as a string-keyed dictionary.
 */
using Qualetro.Modules.Testing.Domain.Entities;

namespace Qualetro.Modules.Testing.Infrastructure.Services;

public interface IResponseExtractionService
{
    Dictionary<string, string> ExtractValues(
        IEnumerable<ResponseExtraction> extractions,
        int statusCode,
        Dictionary<string, string> headers,
        string body);
}
