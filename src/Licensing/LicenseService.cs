using System.Buffers.Text;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ControllerMapper.Licensing;

/// <summary>
/// Activates, validates and deactivates the licence key with the vendor's licence server (shaped like
/// the Lemon Squeezy License API) and keeps the key, its instance and the last signed answer in
/// %LocalAppData%\NebulaControllerMapper\license.json, so Pro and the offline grace survive a restart.
/// Every call returns the new status and reports failures in its Problem instead of throwing;
/// <see cref="Changed"/> may be raised off the UI thread.
/// </summary>
/// <remarks>
/// Only a token signed with the private half of <see cref="LicenseConfig.SigningPublicKey"/> grants Pro:
/// "payload.signature", both base64url; the payload is UTF-8 JSON naming instance_id, machine, status,
/// store_id, product_id, expires_at and checked_at (Unix seconds), the signature ECDSA P-256 over SHA-256
/// in IEEE P1363 form. The token must name this machine, the stored instance, the configured store and
/// product and the status "active"; its checked_at starts the offline grace.
/// </remarks>
public sealed class LicenseService
{
    /// <summary>How far a check may be dated after this machine's clock, for clocks that run apart.</summary>
    private static readonly TimeSpan ClockDrift = TimeSpan.FromMinutes(10);

    private static readonly JsonSerializerOptions StoreOptions = new()
    {
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter() },
    };

    private readonly HttpClient _http;
    private readonly string _storagePath;
    private readonly TimeProvider _clock;
    private readonly string _machine = string.Empty;
    private readonly SemaphoreSlim _gate = new(1, 1);
    private StoredLicense? _stored;

    /// <param name="config">Store, product, server and signing key; <see cref="LicenseConfig.Default"/> in the app.</param>
    /// <param name="http">The client for the server calls; a new one when null.</param>
    /// <param name="storageFolder">Folder of license.json; %LocalAppData%\NebulaControllerMapper when null.</param>
    /// <param name="clock">The clock for the grace and expiry; the system clock when null.</param>
    /// <param name="machineFingerprint">This machine's identifier; <see cref="MachineFingerprint.Current"/> when null.</param>
    public LicenseService(
        LicenseConfig config,
        HttpClient? http = null,
        string? storageFolder = null,
        TimeProvider? clock = null,
        string? machineFingerprint = null)
    {
        Config = config;
        _http = http ?? new HttpClient { Timeout = TimeSpan.FromSeconds(15) };
        _storagePath = Path.Combine(
            storageFolder ?? Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "NebulaControllerMapper"),
            "license.json");
        _clock = clock ?? TimeProvider.System;

        if (!config.IsConfigured)
        {
            // Licensing is off in this build: every call leaves this status as it is.
            Status = new LicenseStatus(LicenseState.NotConfigured, LicenseProblem.None, null, null, null, null, null, null);
            return;
        }

        _machine = machineFingerprint ?? MachineFingerprint.Current;
        _stored = Load();
        Status = FromStore(LicenseProblem.None);
    }

    /// <summary>Raised whenever <see cref="Status"/> changes, possibly off the UI thread.</summary>
    public event EventHandler? Changed;

    public LicenseConfig Config { get; }

    public LicenseStatus Status { get; private set; }

    /// <summary>Activates the key (trimmed) on this machine; a refused key leaves the stored licence as it was.</summary>
    public Task<LicenseStatus> ActivateAsync(string key) => RunAsync(async () =>
    {
        key = key.Trim();
        LicenseApiResult result = await PostAsync("activate", new()
        {
            ["license_key"] = key,
            ["instance_name"] = _machine,
        }).ConfigureAwait(false);

        LicenseProblem problem = result.Unreachable ? LicenseProblem.Unreachable : Judge(result, result.InstanceId);
        if (problem == LicenseProblem.None)
        {
            _stored = new StoredLicense(key, result.InstanceId, result.Token, result.VariantName, result.CustomerEmail, LicenseProblem.None);
            Save();
            return FromStore(LicenseProblem.None);
        }

        LicenseStatus current = FromStore(result.Unreachable ? LicenseProblem.Unreachable : LicenseProblem.None);
        return current.IsPro
            ? current
            : current with { State = StateFor(problem), Problem = problem, ServerMessage = result.Unreachable ? null : result.Error };
    });

    /// <summary>Releases this machine's activation and forgets the key; kept while the server cannot be reached.</summary>
    public Task<LicenseStatus> DeactivateAsync() => RunAsync(async () =>
    {
        if (_stored is not { } stored)
        {
            return Status;
        }

        LicenseApiResult result = await PostAsync("deactivate", Form(stored)).ConfigureAwait(false);
        if (result.Unreachable)
        {
            return FromStore(LicenseProblem.Unreachable);
        }

        _stored = null;
        Delete();
        return FromStore(LicenseProblem.None);
    });

    /// <summary>Validates the stored key again; unreachable, the last verified answer holds for the offline grace.</summary>
    public Task<LicenseStatus> RefreshAsync() => RunAsync(async () =>
    {
        if (_stored is not { } stored)
        {
            return Status;
        }

        LicenseApiResult result = await PostAsync("validate", Form(stored)).ConfigureAwait(false);
        if (result.Unreachable)
        {
            return FromStore(LicenseProblem.Unreachable);
        }

        LicenseProblem problem = Judge(result, stored.InstanceId);
        // A refused key stays stored, so the page can show why, but its last token no longer counts.
        _stored = problem == LicenseProblem.None
            ? stored with
            {
                Token = result.Token,
                PlanName = result.VariantName ?? stored.PlanName,
                Email = result.CustomerEmail ?? stored.Email,
                Problem = LicenseProblem.None,
            }
            : stored with { Token = null, Problem = problem };
        Save();
        return FromStore(LicenseProblem.None) with { ServerMessage = problem == LicenseProblem.None ? null : result.Error };
    });

    private async Task<LicenseStatus> RunAsync(Func<Task<LicenseStatus>> call)
    {
        if (!Config.IsConfigured)
        {
            return Status;
        }

        await _gate.WaitAsync().ConfigureAwait(false);
        try
        {
            LicenseStatus status = await call().ConfigureAwait(false);
            return status == Status ? status : SetStatus(status);
        }
        finally
        {
            _gate.Release();
        }
    }

    private LicenseStatus SetStatus(LicenseStatus status)
    {
        Status = status;
        Changed?.Invoke(this, EventArgs.Empty);
        return status;
    }

    private Dictionary<string, string> Form(StoredLicense stored) => new()
    {
        ["license_key"] = stored.Key,
        ["instance_id"] = stored.InstanceId ?? string.Empty,
        ["instance_name"] = _machine,
    };

    /// <summary>
    /// The status the stored licence gives without asking the server: Pro while its verified token's
    /// check is within the offline grace, otherwise Free (or Ended) with the reason.
    /// </summary>
    private LicenseStatus FromStore(LicenseProblem offline)
    {
        if (_stored is not { } stored)
        {
            return new LicenseStatus(LicenseState.Free, LicenseProblem.None, null, null, null, null, null, null);
        }

        string masked = stored.Key.Length > 4 ? "••••" + stored.Key[^4..] : "••••";
        LicenseProblem problem = stored.Problem;
        DateTimeOffset lastChecked = default;
        if (stored.Token is not null)
        {
            problem = Verify(stored.Token, stored.InstanceId, out lastChecked);
            DateTimeOffset now = _clock.GetUtcNow();
            // The last verified check is older than the offline grace, or dated after now by more than
            // clock drift: a clock set back does not stretch the grace.
            if (problem == LicenseProblem.None && (lastChecked + Config.OfflineGrace <= now || lastChecked > now + ClockDrift))
            {
                problem = LicenseProblem.Unreachable;
            }
        }

        if (stored.Token is null || problem != LicenseProblem.None)
        {
            return new LicenseStatus(StateFor(problem), problem, masked, stored.PlanName, stored.Email, null, null, null);
        }

        return new LicenseStatus(
            offline == LicenseProblem.None ? LicenseState.Active : LicenseState.ActiveOffline,
            offline,
            masked,
            stored.PlanName,
            stored.Email,
            lastChecked,
            lastChecked + Config.OfflineGrace,
            null);
    }

    private static LicenseState StateFor(LicenseProblem problem) =>
        problem is LicenseProblem.Expired or LicenseProblem.Disabled ? LicenseState.Ended : LicenseState.Free;

    /// <summary>Why a server answer does not grant Pro, or None when it does.</summary>
    private LicenseProblem Judge(LicenseApiResult result, string? instanceId)
    {
        if (!result.Ok || result.Status != "active")
        {
            return result.Status switch
            {
                "expired" => LicenseProblem.Expired,
                "disabled" => LicenseProblem.Disabled,
                _ when !result.Ok && result.ActivationLimit > 0 && result.ActivationUsage >= result.ActivationLimit
                    => LicenseProblem.ActivationLimit,
                _ => LicenseProblem.InvalidKey,
            };
        }

        if (result.StoreId != Config.StoreId || result.ProductId != Config.ProductId)
        {
            return LicenseProblem.WrongProduct;
        }

        return Verify(result.Token, instanceId, out _);
    }

    /// <summary>Checks a token's signature and what it names; see the class remarks for its form.</summary>
    private LicenseProblem Verify(string? token, string? instanceId, out DateTimeOffset checkedAt)
    {
        checkedAt = default;
        string[] parts = token?.Split('.') ?? [];
        if (parts.Length != 2 || instanceId is null)
        {
            return LicenseProblem.BadSignature;
        }

        TokenPayload? payload;
        try
        {
            byte[] data = Base64Url.DecodeFromChars(parts[0]);
            using ECDsa key = ECDsa.Create();
            key.ImportSubjectPublicKeyInfo(Convert.FromBase64String(Config.SigningPublicKey), out _);
            if (!key.VerifyData(data, Base64Url.DecodeFromChars(parts[1]), HashAlgorithmName.SHA256))
            {
                return LicenseProblem.BadSignature;
            }

            payload = JsonSerializer.Deserialize<TokenPayload>(data);
        }
        catch (Exception ex) when (ex is FormatException or CryptographicException or JsonException)
        {
            return LicenseProblem.BadSignature;
        }

        if (payload is null || payload.Machine != _machine || payload.InstanceId != instanceId || payload.Status != "active")
        {
            return LicenseProblem.BadSignature;
        }

        if (payload.StoreId != Config.StoreId || payload.ProductId != Config.ProductId)
        {
            return LicenseProblem.WrongProduct;
        }

        if (payload.ExpiresAt is { } expiresAt && DateTimeOffset.FromUnixTimeSeconds(expiresAt) <= _clock.GetUtcNow())
        {
            return LicenseProblem.Expired;
        }

        checkedAt = DateTimeOffset.FromUnixTimeSeconds(payload.CheckedAt);
        return LicenseProblem.None;
    }

    /// <summary>
    /// Shows Checking and POSTs a form to {ApiBaseUrl}/v1/licenses/{action}; no usable answer becomes
    /// NoConnection.
    /// </summary>
    private async Task<LicenseApiResult> PostAsync(string action, Dictionary<string, string> form)
    {
        SetStatus(Status with { State = LicenseState.Checking });
        try
        {
            using HttpRequestMessage request = new(HttpMethod.Post, Config.ApiBaseUrl.TrimEnd('/') + "/v1/licenses/" + action)
            {
                Content = new FormUrlEncodedContent(form),
            };
            request.Headers.Accept.ParseAdd("application/json");
            using HttpResponseMessage response = await _http.SendAsync(request).ConfigureAwait(false);
            // Refusals come as 4xx with an error field, so the body is read whatever the status code.
            ApiAnswer answer = JsonSerializer.Deserialize<ApiAnswer>(
                    await response.Content.ReadAsStringAsync().ConfigureAwait(false))
                ?? throw new JsonException("The licence server sent no answer.");
            return new LicenseApiResult(
                Ok: answer.Activated ?? answer.Valid ?? answer.Deactivated ?? false,
                Unreachable: false,
                Error: answer.Error,
                Status: answer.LicenseKey?.Status,
                StoreId: answer.Meta?.StoreId ?? 0,
                ProductId: answer.Meta?.ProductId ?? 0,
                VariantName: answer.Meta?.VariantName,
                CustomerEmail: answer.Meta?.CustomerEmail,
                InstanceId: answer.Instance?.Id,
                ExpiresAt: answer.LicenseKey?.ExpiresAt,
                ActivationLimit: answer.LicenseKey?.ActivationLimit ?? 0,
                ActivationUsage: answer.LicenseKey?.ActivationUsage ?? 0,
                Token: answer.Token);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException or UriFormatException or InvalidOperationException)
        {
            return LicenseApiResult.NoConnection(ex.Message);
        }
    }

    private StoredLicense? Load()
    {
        try
        {
            return File.Exists(_storagePath)
                && JsonSerializer.Deserialize<StoredLicense>(File.ReadAllText(_storagePath), StoreOptions) is { Key.Length: > 0 } stored
                ? stored
                : null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            // An unreadable store counts as no key; the user can enter it again.
            return null;
        }
    }

    private void Save()
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_storagePath)!);
            File.WriteAllText(_storagePath, JsonSerializer.Serialize(_stored, StoreOptions));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // The status stands for this run; only a restart without the server loses it.
        }
    }

    private void Delete()
    {
        try
        {
            File.Delete(_storagePath);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
        }
    }

    /// <summary>What license.json holds: the key, its instance and the last verified token, or why the key is refused.</summary>
    private sealed record StoredLicense(string Key, string? InstanceId, string? Token, string? PlanName, string? Email, LicenseProblem Problem);

    private sealed record TokenPayload(
        [property: JsonPropertyName("instance_id")] string? InstanceId,
        [property: JsonPropertyName("machine")] string? Machine,
        [property: JsonPropertyName("status")] string? Status,
        [property: JsonPropertyName("store_id")] long StoreId,
        [property: JsonPropertyName("product_id")] long ProductId,
        [property: JsonPropertyName("expires_at")] long? ExpiresAt,
        [property: JsonPropertyName("checked_at")] long CheckedAt);

    private sealed record ApiAnswer(
        [property: JsonPropertyName("activated")] bool? Activated,
        [property: JsonPropertyName("valid")] bool? Valid,
        [property: JsonPropertyName("deactivated")] bool? Deactivated,
        [property: JsonPropertyName("error")] string? Error,
        [property: JsonPropertyName("license_key")] ApiKey? LicenseKey,
        [property: JsonPropertyName("instance")] ApiInstance? Instance,
        [property: JsonPropertyName("meta")] ApiMeta? Meta,
        [property: JsonPropertyName("token")] string? Token);

    private sealed record ApiKey(
        [property: JsonPropertyName("status")] string? Status,
        [property: JsonPropertyName("expires_at")] DateTimeOffset? ExpiresAt,
        [property: JsonPropertyName("activation_limit")] int? ActivationLimit,
        [property: JsonPropertyName("activation_usage")] int? ActivationUsage);

    private sealed record ApiInstance([property: JsonPropertyName("id")] string? Id);

    private sealed record ApiMeta(
        [property: JsonPropertyName("store_id")] long? StoreId,
        [property: JsonPropertyName("product_id")] long? ProductId,
        [property: JsonPropertyName("variant_name")] string? VariantName,
        [property: JsonPropertyName("customer_email")] string? CustomerEmail);
}
