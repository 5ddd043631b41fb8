using System.Text.Json.Nodes;

namespace Pins.AI.Runtime;

/// <summary>
/// Tool schema text and a compact, provider-facing copy of tool schemas.
/// </summary>
public static class ToolPromptSchema
{
    public const string TargetDescription =
        "Append a DSO container with Smart Exposure blocks to the loaded sequence; does not start it or create a blank root. " +
        "Supply J2000 ra in hours, dec in degrees, and exposures OR template.";

    /// <summary>
    /// Returns a copy of the schema without the annotation keywords description, title, examples
    /// and $comment, applied recursively to nested subschemas. The original node is left unchanged.
    /// </summary>
    public static JsonNode Compact(JsonNode node)
    {
        // Arrays, plain values and boolean schemas at this level are cloned whole, so annotations
        // inside a bare top-level array stay.
        if (node is not JsonObject o) return node.DeepClone();

        var c = new JsonObject();
        foreach (var (k, v) in o)
        {
            // JSON Schema valueless metadata keywords are omitted only from this copy.
            if (k is "description" or "title" or "examples" or "$comment") continue;
            // Keys of these maps are property names, not keywords, so a property called
            // description survives and only its subschema is compacted.
            if (v is JsonObject map && k is "properties" or "$defs" or "definitions" or "patternProperties")
            {
                var nested = new JsonObject();
                foreach (var (name, subschema) in map)
                    nested[name] = subschema is null ? null! : Compact(subschema);
                c[k] = nested;
            }
            else if (v is JsonArray arr && k is "anyOf" or "allOf" or "oneOf" or "prefixItems")
                c[k] = new JsonArray(arr.Select(v => v is null ? null! : Compact(v)).ToArray());
            else if (k is "items" or "additionalProperties" or "contains" or "propertyNames" or
                "not" or "if" or "then" or "else")
                c[k] = v is null ? null : Compact(v);
            else c[k] = v?.DeepClone();
        }
        return c;
    }
}
