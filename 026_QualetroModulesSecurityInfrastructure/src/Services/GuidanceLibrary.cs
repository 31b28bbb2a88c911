using System.Text.Json;
using System.Text.Json.Serialization;
using Qualetro.Modules.Security.Application.Services;
using Qualetro.Modules.Security.Domain.Guidance;

namespace Qualetro.Modules.Security.Infrastructure.Services;

/// <summary>
/// The guidance catalog shipped with the module (<c>guidance.json</c>, embedded), read once.
/// </summary>
public sealed class GuidanceLibrary : IGuidanceLibrary
{
    private static readonly JsonSerializerOptions Options = new(JsonSerializerDefaults.Web)
    {
        Converters = { new JsonStringEnumConverter() },
    };

    private readonly Dictionary<string, GuidanceEntry> _byId;

    public GuidanceLibrary()
    {
        using var stream = typeof(GuidanceLibrary).Assembly.GetManifestResourceStream("Qualetro.Security.guidance.json")
            ?? throw new InvalidOperationException("The guidance library is missing from the assembly.");
        All = JsonSerializer.Deserialize<List<GuidanceEntry>>(stream, Options)!;
        _byId = All.ToDictionary(e => e.Id, StringComparer.OrdinalIgnoreCase);
    }

    public IReadOnlyList<GuidanceEntry> All { get; }

    public GuidanceEntry? GetById(string id) => _byId.GetValueOrDefault(id);
}
