using System.Text.Json;
using Qualetro.Modules.ApiDesign.Contracts.Dtos;

namespace Qualetro.Modules.ApiDesign.Domain.BreakingChanges;

using System.Collections.Generic;
using System.Linq;

/// <summary>
/// Structured comparison of two fully materialized JSON Schema documents.
/// Produces SchemaPropertyDiffEntry / EnumValueDiffEntry lists, so draft
/// re-analysis classifies schema changes with no JSON text diff anywhere.
///
/// Nested structural changes at child levels are detected (recursing into
/// properties of type object, and into array items of type object),
/// up to a depth limit. Schema composition keywords (oneOf/anyOf/allOf) and
/// $ref resolution at child levels are skipped.
/// </summary>
public static class SchemaPropertyDiffer
{
	/// <summary>Compares the top-level properties of two materialized schemas.</summary>
	public static List<SchemaPropertyDiffEntry> CompareSchemaProperties(
		string sourceJsonSchema, string targetJsonSchema)
	{
		var changes = new List<SchemaPropertyDiffEntry>();
		// Parse failures and element-kind errors are swallowed, and any entries collected before
		// the failure are still returned.
		try
		{
			using var source = JsonDocument.Parse(sourceJsonSchema);
			using var target = JsonDocument.Parse(targetJsonSchema);
			// Top-level paths start with an empty prefix, so root properties appear as bare names
			// such as "id".
			CompareLevel(source.RootElement, target.RootElement, "", 0, changes);
		}
		catch
		{
			// Unparseable documents degrade to no property detail rather than
			// failing the whole comparison.
		}
		return changes;
	}

	/// <summary>
	/// Nesting levels compared below the root; deeper structure is ignored without any report.
	/// </summary>
	private const int MaxDepth = 10;

	/// <summary>
	/// Compares the level of properties and validation metadata at one nesting level.
	/// Descends into child levels when a property with the same name exists in both trees
	/// and at least one is of type object (or array with items of type object).
	/// </summary>
	private static void CompareLevel(
		JsonElement source, JsonElement target,
		string prefix, int depth, List<SchemaPropertyDiffEntry> changes)
	{
		var sourceProps = ExtractProperties(source);
		var targetProps = ExtractProperties(target);
		var sourceRequired = ExtractRequired(source);
		var targetRequired = ExtractRequired(target);

		// Removals are listed before additions and modifications, so entry order follows the
		// source then target property order.
		foreach (var (name, type) in sourceProps)
		{
			if (!targetProps.ContainsKey(name))
				changes.Add(new SchemaPropertyDiffEntry(
					DiffChangeType.Removed, prefix + name, type, null,
					false, sourceRequired.Contains(name), false));
		}

		foreach (var (name, type) in targetProps)
		{
			var path = prefix + name;
			var tgtReq = targetRequired.Contains(name);

			// A name present only in the target is an addition; its IsRequired equals its target
			// required flag.
			if (!sourceProps.TryGetValue(name, out var srcType))
			{
				changes.Add(new SchemaPropertyDiffEntry(
					DiffChangeType.Added, path, null, type, tgtReq, false, tgtReq));
			}
			else
			{
				var srcReq = sourceRequired.Contains(name);
				// A Modified entry is produced only when the type or the required flag differs;
				// schema keywords such as format or bounds are not compared.
				if (srcType != type || srcReq != tgtReq)
					changes.Add(new SchemaPropertyDiffEntry(
						DiffChangeType.Modified, path, srcType, type, tgtReq, srcReq, tgtReq));

				// Recurse into nested levels when both sides carry the same nestable structure.
				if (TryGetPropertySchema(source, name, out var srcProp)
					&& TryGetPropertySchema(target, name, out var tgtProp))
				{
					// Recursion runs even when the property itself is unchanged, so nested edits
					// under an identical parent are still found.
					DescendIfNestable(srcProp, tgtProp, path, depth, changes);
				}
			}
		}
	}

	/// <summary>
	/// Descends into a matching property if its schema contains compatible structure to compare.
	/// Supports nested objects and object items within arrays, recursively up to MaxDepth.
	/// </summary>
	private static void DescendIfNestable(
		JsonElement source, JsonElement target, string path, int depth,
		List<SchemaPropertyDiffEntry> changes)
	{
		// With depth starting at 0, the deepest compared level is 10, and paths such as "a.b.c"
		// grow one segment per level.
		if (depth >= MaxDepth)
			return;

		// A $ref side is not followed, so changes behind references are not reported.
		if (IsRef(source) || IsRef(target))
			return;

		if (HasNestedProperties(source) && HasNestedProperties(target))
		{
			// Object properties take precedence; the array items check runs only when either side
			// lacks inline properties.
			CompareLevel(source, target, path + ".", depth + 1, changes);
			return;
		}

		if (
			TryGetItems(source, out var srcItems)
			&& TryGetItems(target, out var tgtItems)
			&& !IsRef(srcItems)
			&& !IsRef(tgtItems)
		)
			CompareLevel(srcItems, tgtItems, path + "[].", depth + 1, changes);
	}

	/// <summary>Gets a property's own schema sub-object from a root schema element.</summary>
	private static bool TryGetPropertySchema(JsonElement root, string name, out JsonElement schema)
	{
		// The out value is only meaningful when the method returns true.
		schema = default;
		return
			root.TryGetProperty("properties", out var propsElem)
			&& propsElem.ValueKind == JsonValueKind.Object
			&& propsElem.TryGetProperty(name, out schema)
			&& schema.ValueKind == JsonValueKind.Object;
	}

	/// <summary>Whether a schema element is a `$ref` (a reference, not an inline definition).</summary>
	private static bool IsRef(JsonElement element)
		=> element.TryGetProperty("$ref", out _);

	/// <summary>Checks if a schema element has child properties (indicative of a nested object).</summary>
	private static bool HasNestedProperties(JsonElement element)
		=> element.TryGetProperty("properties", out var p) && p.ValueKind == JsonValueKind.Object;

	/// <summary>Gets array `items` schema object if it exists.</summary>
	private static bool TryGetItems(JsonElement element, out JsonElement items)
		=> element.TryGetProperty("items", out items) && items.ValueKind == JsonValueKind.Object;

	/// <summary>
	/// Compares enum values between two root schema objects.
	/// Returns Added/Removed entries for each enum value that appears in target but not source
	/// or source but not target. Empty list = no changes.
	/// </summary>
	public static List<EnumValueDiffEntry> CompareEnumValues(
		string sourceJsonSchema, string targetJsonSchema)
	{
		var changes = new List<EnumValueDiffEntry>();
		try
		{
			using var source = JsonDocument.Parse(sourceJsonSchema);
			using var target = JsonDocument.Parse(targetJsonSchema);

			var sourceEnum = ExtractEnumValues(source.RootElement);
			var targetEnum = ExtractEnumValues(target.RootElement);

			// Except compares the string forms, so 1 and "1" are distinct values because ToString
			// keeps the quotes off strings but not the kind.
			foreach (var v in sourceEnum.Except(targetEnum))
				changes.Add(new EnumValueDiffEntry(DiffChangeType.Removed, v));
			foreach (var v in targetEnum.Except(sourceEnum))
				changes.Add(new EnumValueDiffEntry(DiffChangeType.Added, v));
		}
		catch { }
		return changes;
	}

	/// <summary>
	/// Extracts a dictionary of property name → JSON Schema type name from a JSON Schema root element.
	/// Properties without a readable type are reported as "object".
	/// </summary>
	public static Dictionary<string, string> ExtractProperties(JsonElement root)
	{
		var props = new Dictionary<string, string>();

		if (root.TryGetProperty("properties", out var propsElem)
			&& propsElem.ValueKind == JsonValueKind.Object)
		{
			foreach (var p in propsElem.EnumerateObject())
			{
				// A missing or unreadable type defaults to "object", so two untyped properties
				// compare as equal types.
				string type = "object";
				if (p.Value.TryGetProperty("type", out var typeElem))
					type = ReadTypeName(typeElem) ?? "object";
				props[p.Name] = type;
			}
		}
		return props;
	}

	/// <summary>Reads a property's type from a JSON Schema type element.</summary>
	private static string? ReadTypeName(JsonElement typeElement)
	{
		if (typeElement.ValueKind == JsonValueKind.String)
			return typeElement.GetString();

		if (typeElement.ValueKind != JsonValueKind.Array)
			return null;

		string? nullType = null;
		foreach (var item in typeElement.EnumerateArray())
		{
			if (item.ValueKind != JsonValueKind.String)
				continue;

			var value = item.GetString();
			if (value is null)
				continue;

			// A nullable union such as ["null","string"] yields "string"; "null" is returned only
			// when no other string member exists.
			if (!string.Equals(value, "null", StringComparison.Ordinal))
				return value;

			nullType ??= value;
		}

		return nullType;
	}

	/// <summary>Extracts required property names from a root schema element.</summary>
	public static HashSet<string> ExtractRequired(JsonElement root)
	{
		var req = new HashSet<string>();
		if (root.TryGetProperty("required", out var reqElem)
			&& reqElem.ValueKind == JsonValueKind.Array)
		{
			foreach (var r in reqElem.EnumerateArray())
			{
				// GetString throws on a non-string entry; callers rely on the surrounding catch.
				var name = r.GetString();
				if (name != null) req.Add(name);
			}
		}
		return req;
	}

	/// <summary>Extracts enum values as string representations from a root schema element.</summary>
	public static HashSet<string> ExtractEnumValues(JsonElement root)
	{
		var values = new HashSet<string>();
		if (root.TryGetProperty("enum", out var enumElem)
			&& enumElem.ValueKind == JsonValueKind.Array)
		{
			foreach (var e in enumElem.EnumerateArray())
				values.Add(e.ToString());
		}
		return values;
	}
}
