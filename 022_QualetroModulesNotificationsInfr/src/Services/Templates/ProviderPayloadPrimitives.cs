/*
 * Builds the small JSON node shapes that the security builders assemble into chat payloads:
 * Slack-style block and attachment objects, Adaptive Card elements wrapped in a message envelope,
 * shared hex colours, markdown escaping and URL joining. Each factory returns a new JsonObject, so
 * callers build a tree by nesting the results and hand the finished root to Serialize. A JsonNode
 * can have only one parent, so a node returned here must not be added to two arrays.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Qualetro.Modules.Notifications.Infrastructure.Services.Templates;

/// <summary>
/// Internal shared presentation primitives consumed by the per-event builders.
/// </summary>
internal static class ProviderPayloadPrimitives
{
    /// <summary>
    /// Hex colour strings for the Slack attachment colour bar. The security builder maps scan
    /// results and severities onto these four, while Teams cards use named colours instead.
    /// </summary>
    internal const string RedError = "#b91c1c";
    internal const string OrangeHigh = "#ea580c";
    internal const string YellowWarning = "#eab308";
    internal const string GreenOk = "#16a34a";

    /// <summary>
    /// Serialize a provider payload fragment: compact output, never indented.
    /// </summary>
    internal static string Serialize(JsonObject payload)
        => payload.ToJsonString(new JsonSerializerOptions { WriteIndented = false });

    /// <summary>
    /// Wraps the blocks in a single attachment so the colour shows as a bar beside them. The blocks
    /// array becomes a child of this node and cannot be attached to another parent afterwards.
    /// </summary>
    internal static JsonObject SlackAttachment(string color, JsonArray blocks)
        => new()
        {
            ["attachments"] = new JsonArray
            {
                new JsonObject { ["color"] = color, ["blocks"] = blocks }
            }
        };

    /// <summary>
    /// Header blocks take plain text only. The emoji flag lets the client expand emoji shortcodes
    /// inside that text.
    /// </summary>
    internal static JsonObject Header(string text)
        => new()
        {
            ["type"] = "header",
            ["text"] = new JsonObject { ["type"] = "plain_text", ["text"] = text, ["emoji"] = true }
        };

    /// <summary>
    /// Fields lay out MarkdownField items in a grid. The security builder puts the project, counts,
    /// path and profile here.
    /// </summary>
    internal static JsonObject FieldSection(JsonArray fields)
        => new()
        {
            ["type"] = "section",
            ["fields"] = fields
        };

    /// <summary>
    /// The text is read as Slack mrkdwn, so parts supplied by users should pass through Escape
    /// first.
    /// </summary>
    internal static JsonObject TextSection(string markdown)
        => new()
        {
            ["type"] = "section",
            ["text"] = new JsonObject { ["type"] = "mrkdwn", ["text"] = markdown }
        };

    internal static JsonObject MarkdownField(string markdown)
        => new()
        {
            ["type"] = "mrkdwn",
            ["text"] = markdown
        };

    /// <summary>
    /// Produces an actions block with one URL button. The url is used unchanged, so callers build
    /// it with Url.
    /// </summary>
    internal static JsonObject LinkAction(string title, string url)
        => new()
        {
            ["type"] = "actions",
            ["elements"] = new JsonArray
            {
                new JsonObject
                {
                    ["type"] = "button",
                    ["text"] = new JsonObject { ["type"] = "plain_text", ["text"] = title, ["emoji"] = true },
                    ["url"] = url
                }
            }
        };

    /// <summary>
    /// Builds a version 1.4 Adaptive Card and wraps it in a message with one attachment of the
    /// adaptive card content type.
    /// </summary>
    internal static JsonObject AdaptiveCard(JsonArray body, string? actionTitle, string? actionUrl)
    {
        var card = new JsonObject
        {
            ["type"] = "AdaptiveCard",
            ["$schema"] = "http://adaptivecards.io/schemas/adaptive-card.json",
            ["version"] = "1.4",
            ["body"] = body
        };

        // The OpenUrl action is added only when both title and URL are non-null. If either is
        // null, the card has no actions key at all.
        if (actionTitle is not null && actionUrl is not null)
        {
            card["actions"] = new JsonArray
            {
                new JsonObject
                {
                    ["type"] = "Action.OpenUrl",
                    ["title"] = actionTitle,
                    ["url"] = actionUrl
                }
            };
        }

        return new JsonObject
        {
            ["type"] = "message",
            ["attachments"] = new JsonArray
            {
                new JsonObject
                {
                    ["contentType"] = "application/vnd.microsoft.card.adaptive",
                    ["content"] = card
                }
            }
        };
    }

    /// <summary>
    /// Produces a large, bold, wrapping TextBlock. The color is a named Adaptive Card colour such
    /// as Good, Warning or Attention, and it is left out when null so the host default applies.
    /// </summary>
    internal static JsonObject CardTitle(string text, string? color = null)
    {
        var node = new JsonObject
        {
            ["type"] = "TextBlock",
            ["size"] = "Large",
            ["weight"] = "Bolder",
            ["text"] = text,
            ["wrap"] = true
        };

        if (color is not null)
        {
            node["color"] = color;
        }

        return node;
    }

    internal static JsonObject FactSet(JsonArray facts)
        => new()
        {
            ["type"] = "FactSet",
            ["facts"] = facts
        };

    internal static JsonObject Fact(string title, string value)
        => new()
        {
            ["title"] = title,
            ["value"] = value
        };

    internal static string Escape(string value)
    {
        // Null and empty input both become the "(empty)" placeholder.
        if (string.IsNullOrEmpty(value))
        {
            return "(empty)";
        }
        // The ampersand is replaced first so the entities added afterwards are not escaped again.
        // For example, "a < b & c" becomes "a &lt; b &amp; c", whereas replacing & last would turn
        // &lt; into &amp;lt;.
        return value
            .Replace("&", "&amp;")
            .Replace("<", "&lt;")
            .Replace(">", "&gt;");
    }

    /// <summary>
    /// Joins with exactly one slash at the seam: "host//" and "/security/x" give "host/security/x".
    /// Slashes elsewhere are kept, and a null argument throws.
    /// </summary>
    internal static string Url(string baseUrl, string route)
        => baseUrl.TrimEnd('/') + "/" + route.TrimStart('/');
}
