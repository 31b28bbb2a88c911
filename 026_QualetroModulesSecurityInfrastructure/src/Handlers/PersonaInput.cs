using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.Security.Domain.Entities;
using Qualetro.Modules.Security.Infrastructure.Data;
using Qualetro.Modules.Testing.Contracts;
using Qualetro.Shared.Exceptions;

namespace Qualetro.Modules.Security.Infrastructure.Handlers;

/// <summary>
/// The checks that creating and updating a persona share: a name unique in the project and an
/// auth config in the Testing module's form, stored encrypted.
/// </summary>
internal static class PersonaInput
{
    public static async Task ApplyAsync(
        SecurityPersona persona, SecurityDbContext dbContext, ITestingModule testingModule,
        string name, string? description, string authConfigJson, CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(name))
            throw ValidationException.ForProperty("Name", "A persona needs a name.");
        // Compares the trimmed name and skips the persona itself, so an update that keeps its own
        // name passes.
        if (await dbContext.Personas.AnyAsync(p => p.ProjectId == persona.ProjectId && p.Id != persona.Id && p.Name == name.Trim(), ct))
            throw new ConflictException($"A persona named '{name.Trim()}' already exists in this project.");

        string encrypted;
        // Only these parse and format errors from encryption become a validation error on
        // AuthConfigJson. Any other exception propagates unchanged.
        try
        {
            encrypted = await testingModule.EncryptAuthConfigJsonAsync(authConfigJson, ct);
        }
        catch (Exception ex) when (ex is JsonException or ArgumentException or InvalidOperationException or NotSupportedException)
        {
            throw ValidationException.ForProperty("AuthConfigJson", $"Not a valid auth config: {ex.Message}");
        }
        // The name is stored trimmed, and the description as given.
        persona.Update(name.Trim(), description, encrypted);
    }
}
