/*
 * Decides from one parsed server JSON object whether an export may proceed, throwing
 * InvalidOperationException with the message Export.ExcelOnlineRequired on any refusal. Permits
 * reads every field through TryGetProperty, so a missing field leads to refusal.
 */
using System;
using System.Globalization;
using System.Text.Json;

namespace TelleZo.Metadata;

public static class OnlineExportAuthorization
{
    public static void RequireFreshGrant(JsonElement result)
    {
        if (!Permits(result)) throw new InvalidOperationException("Export.ExcelOnlineRequired");
    }

    private static bool Permits(JsonElement result)
    {
        if (!Bool(result, "ok") || result.TryGetProperty("backendUnavailable", out _) ||
            Bool(result, "grace") || Bool(result, "subscriptionExpired")) return false;
        if (!result.TryGetProperty("product", out var product) || product.GetString() != "evnelix-studio") return false;
        // issued and trustedNow must be equal positive integers. The subscription end, read as UTC
        // when it has no offset, must lie after that same value in Unix seconds.
        if (!result.TryGetProperty("issued", out var issued) || !issued.TryGetInt64(out var signed) ||
            !result.TryGetProperty("trustedNow", out var now) || !now.TryGetInt64(out var trusted) ||
            signed != trusted || signed <= 0) return false;
        // A persisted license or subscription hash is deliberately insufficient.
        return result.TryGetProperty("licenseId", out var licenseId) &&
            licenseId.ValueKind == JsonValueKind.String && !String.IsNullOrWhiteSpace(licenseId.GetString()) &&
            result.TryGetProperty("subscriptionExpiresAt", out var until) &&
            until.ValueKind == JsonValueKind.String &&
            DateTimeOffset.TryParse(until.GetString(), CultureInfo.InvariantCulture,
                DateTimeStyles.AssumeUniversal, out var subscription) && subscription.ToUnixTimeSeconds() > trusted;
    }

    /// <summary>
    /// Only the JSON literal true counts; false, strings and absent keys all read as false.
    /// </summary>
    private static Boolean Bool(JsonElement element, String key) =>
        element.TryGetProperty(key, out var value) && value.ValueKind == JsonValueKind.True;
}
