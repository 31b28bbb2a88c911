namespace Qualetro.Modules.Documentation.Infrastructure.Portal;

/// <summary>
/// Marks a string as pre-rendered, trusted HTML so the renderer's HtmlEncoder
/// preserves it unchanged (the substituted snippet content). Every non-snippet
/// value is still encoded as text.
/// </summary>
public sealed class RawHtml
{
    public string Value { get; }

    /// <summary>
    /// Null becomes empty, so ToString never returns null.
    /// </summary>
    public RawHtml(string value) => Value = value ?? string.Empty;

    public override string ToString() => Value;
}
