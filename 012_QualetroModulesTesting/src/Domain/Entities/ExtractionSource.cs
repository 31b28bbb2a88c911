/*
 * Lists the three places an extraction reads from: body, header or status code.
 */
namespace Qualetro.Modules.Testing.Domain.Entities;

public enum ExtractionSource
{
    Body,
    Header,
    StatusCode
}
