/*
 * Parses JSON into an AskPlan with one shared options instance and returns a stable error code
 * instead of throwing. Blank and oversized text never reaches the serializer, and serializer
 * failures are split by exception message into unknown-member and malformed.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Meltedex.Billing.Contracts;

public static class AskPlanJson
{
    // Deserialization boundary onto the AskPlan contract. Unknown members, malformed JSON, and
    // oversized payloads are rejected HERE, before any semantic validation.
    // Web defaults (camelCase, case-insensitive), disallowed unknown members, and a bounded
    // depth are settings of the serializer.
    public const int MaximumBytes = 16 * 1024;

    /// <summary>
    /// Every call shares this instance, and System.Text.Json locks options after first use, so
    /// settings belong here.
    /// </summary>
    public static readonly JsonSerializerOptions Options = new(JsonSerializerDefaults.Web)
    {
        UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow,
        MaxDepth = 16
    };

    public static bool TryParse(string json, out AskPlan? plan, out string? errorCode)
    {
        // Both outputs start null, so every failure path leaves plan null.
        plan = null;
        errorCode = null;
        if (string.IsNullOrWhiteSpace(json))
        {
            errorCode = "plan_empty";
            return false;
        }

        // Compares the character count with 16 * 1024 = 16384, so a 16385-character string gets
        // plan_too_large without being parsed.
        if (json.Length > MaximumBytes)
        {
            errorCode = "plan_too_large";
            return false;
        }

        try
        {
            plan = JsonSerializer.Deserialize<AskPlan>(json, Options);
            // The JSON literal null deserializes to null and gets the same code as blank input.
            if (plan is null)
            {
                errorCode = "plan_empty";
                return false;
            }

            return true;
        }
        catch (JsonException error) when (error.Message.Contains("could not be mapped", StringComparison.Ordinal))
        {
            // Disallowed unmapped members surface as a JsonException with this message: a precise,
            // stable code for the property contract (versus a generic malformed check).
            errorCode = "plan_unknown_member";
            return false;
        }
        catch (JsonException)
        {
            // Any other JsonException, including nesting past MaxDepth, is reported as malformed.
            errorCode = "plan_malformed";
            return false;
        }
    }
}
