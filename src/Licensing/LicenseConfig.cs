using System;

namespace ControllerMapper.Licensing;

/// <summary>Configuration for the Lemon Squeezy license check — store, product, and the
/// public key the server signs validation results with.</summary>
public sealed record LicenseConfig(
    long StoreId,
    long ProductId,
    string ApiBaseUrl,
    string SigningPublicKey,
    string PricingUrl,
    string ManageUrl,
    TimeSpan RevalidateEvery,
    TimeSpan OfflineGrace)
{
    /// <summary>The default license configuration — store, product, key and endpoint.</summary>
    public static LicenseConfig Default { get; } = new(
        StoreId: 100001,
        ProductId: 100002,
        ApiBaseUrl: "https://license.vendor.example",
        SigningPublicKey: "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAE9Q8My37eQo+5y8/jwVbSVYx7qdfRcVjGQdPT0vtsLtp3l57L0bWwXfejKX7MbyPGiHPNYLNqb2c0ffaa595b7g==",
        PricingUrl: "https://vendor.example/pricing.html",
        ManageUrl: "https://store.vendor.example/billing",
        RevalidateEvery: TimeSpan.FromHours(24),
        OfflineGrace: TimeSpan.FromDays(7));

    /// <summary>True once the store, product, and signing key are all provided.</summary>
    public bool IsConfigured => StoreId != 0 && ProductId != 0 && SigningPublicKey.Length > 0;
}

/// <summary>The result of validating a license key against the server.
/// <see cref="Unreachable"/> means no connection; <see cref="Ok"/> means server said yes.</summary>
public sealed record LicenseApiResult(
    bool Ok,
    bool Unreachable,
    string? Error,
    string? Status,
    long StoreId,
    long ProductId,
    string? VariantName,
    string? CustomerEmail,
    string? InstanceId,
    DateTimeOffset? ExpiresAt,
    int ActivationLimit,
    int ActivationUsage,
    string? Token = null)
{
    /// <summary>A result that means no usable answer could be had — the licensing API is
    /// unreachable.</summary>
    public static LicenseApiResult NoConnection(string message) =>
        new(Ok: false, Unreachable: true, Error: message, Status: null, StoreId: 0, ProductId: 0,
            VariantName: null, CustomerEmail: null, InstanceId: null, ExpiresAt: null, ActivationLimit: 0, ActivationUsage: 0);
}
