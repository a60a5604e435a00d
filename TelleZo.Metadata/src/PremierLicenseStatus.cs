using System;
using System.Text;
using System.Text.Json;
using System.Globalization;
using static System.Math;

namespace TelleZo.Metadata;

/// <summary>
/// Portable and privacy-preserving license state returned by the Premier licensing service.
/// The caption is the UI-ready expiration text and intentionally never exposes account,
/// payment, or subscription identifiers.
/// </summary>
public sealed record PremierLicenseStatus(
    bool Active,
    DateTimeOffset? ExpiresAt,
    int DaysRemaining)
{
    public string? Email { get; init; }
    public string? LicenseId { get; init; }
    /// <summary>True only for a signed grace response from an already licensed machine.</summary>
    public bool OfflineGrace { get; init; }
    /// <summary>Backend stopped or denied the product subscription; no local grace may override it.</summary>
    public bool SubscriptionExpired { get; init; }

    public static PremierLicenseStatus Parse(JsonElement response, DateTimeOffset now)
    {
        // Only a JSON true is active. A missing or non-boolean field reads as inactive.
        var active = response.TryGetProperty("active", out var value) &&
                     value.ValueKind == JsonValueKind.True;
        DateTimeOffset? expires = null;
        if (response.TryGetProperty("license", out var license) &&
            license.ValueKind == JsonValueKind.Object)
        {
            // Keep compatibility with the spec and possible snake_case wrappers.
            foreach (var key in new[] { "access_until", "expires_at", "current_period_end" })
            {
                if (license.TryGetProperty(key, out var raw) &&
                    raw.ValueKind == JsonValueKind.String &&
                    !String.IsNullOrEmpty(raw.GetString()))
                {
                    if (!DateTimeOffset.TryParse(
                        raw.GetString(), CultureInfo.InvariantCulture,
                        DateTimeStyles.AssumeUniversal, out var parsed)) break;
                    expires = parsed;
                    break;
                }
            }
        }
        // Days round up and never go below zero. 1.2 days left gives 2, and a past deadline gives
        // 0.
        return new PremierLicenseStatus(
            active, expires,
            expires is { } deadline
                ? (Int32)Max(0, Ceiling((deadline - now).TotalDays))
                : 0);
    }

    /// <summary>
    /// Active with no expiry reads as simply active. Inactive with an expiry at 0 days reads as
    /// expired, and any other inactive state reads as inactive.
    /// </summary>
    public String Caption => Active
        ? ExpiresAt is null
            ? "Ativação: ativa"
            : $"Ativação: {DaysRemaining} {(DaysRemaining == 1 ? "dia" : "dias")}"
        : ExpiresAt is not null && DaysRemaining == 0
            ? "Ativação: expirada" : "Ativação: inativa";
}
