using System.Buffers.Text;
using System.Collections.Concurrent;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Text.Json;

using ControllerMapper.Licensing;
using ControllerMapper.Mapping;
using ControllerMapper.Stubs.LicenseServer;

namespace ControllerMapper.Tests.Licensing;

public sealed class LicenseProLockTests : IDisposable
{
    private const string Machine = "test-machine-001";
    private readonly string _folder = Directory.CreateTempSubdirectory("license-lock-tests-").FullName;
    private readonly RefusingLicenseServer _server = new();
    private readonly ECDsa _signer = ECDsa.Create(ECCurve.NamedCurves.nistP256);

    public void Dispose()
    {
        _server.Dispose();
        _signer.Dispose();
        Directory.Delete(_folder, recursive: true);
    }

    [Fact]
    public void WithoutALicenceTheMapperIsLockedAtOnceAndNothingIsRechecked()
    {
        (IInputMapper mapper, BlockingCollection<bool> calls) = Mapper.Create();
        LicenseService license = Service();

        using LicenseProLock proLock = new(license, mapper);

        Assert.True(calls.TryTake(out bool atOnce));
        Assert.False(atOnce);
        Assert.False(calls.TryTake(out _, TimeSpan.FromMilliseconds(200)));
        Assert.Equal(LicenseState.Free, license.Status.State);
        Assert.Empty(_server.Requests);
    }

    [Fact]
    public void AProLicenceUnlocksTheMapperUntilTheRecheckAtStartIsRefused()
    {
        File.WriteAllText(Path.Combine(_folder, "license.json"), JsonSerializer.Serialize(new
        {
            Key = "WXYZ-1234-5678",
            InstanceId = "inst-1",
            Token = Token(DateTimeOffset.UtcNow.AddHours(-1)),
            PlanName = "Pro",
            Email = "user@example.com",
            Problem = "None",
        }));
        (IInputMapper mapper, BlockingCollection<bool> calls) = Mapper.Create();

        using LicenseProLock proLock = new(Service(), mapper);

        Assert.True(calls.TryTake(out bool atOnce));
        Assert.True(atOnce);
        // The Checking status in between does not touch the lock; the refusal locks it.
        Assert.True(calls.TryTake(out bool afterRecheck, TimeSpan.FromSeconds(5)));
        Assert.False(afterRecheck);
        Assert.Equal("/v1/licenses/validate", Assert.Single(_server.Requests).Path);
        Assert.False(calls.TryTake(out _, TimeSpan.FromMilliseconds(100)));
    }

    private LicenseService Service() => new(
        LicenseConfig.Default with
        {
            ApiBaseUrl = _server.BaseUrl,
            SigningPublicKey = Convert.ToBase64String(_signer.ExportSubjectPublicKeyInfo()),
        },
        storageFolder: _folder,
        machineFingerprint: Machine);

    /// <summary>A token in the form LicenseService documents, signed here by the test's own key.</summary>
    private string Token(DateTimeOffset checkedAt)
    {
        byte[] payload = JsonSerializer.SerializeToUtf8Bytes(new Dictionary<string, object?>
        {
            ["instance_id"] = "inst-1",
            ["machine"] = Machine,
            ["status"] = "active",
            ["store_id"] = LicenseConfig.Default.StoreId,
            ["product_id"] = LicenseConfig.Default.ProductId,
            ["expires_at"] = null,
            ["checked_at"] = checkedAt.ToUnixTimeSeconds(),
        });
        return Base64Url.EncodeToString(payload) + "." + Base64Url.EncodeToString(_signer.SignData(payload, HashAlgorithmName.SHA256));
    }

    /// <summary>An IInputMapper that records each SetProUnlocked call and answers the rest with defaults.</summary>
    public class Mapper : DispatchProxy
    {
        private BlockingCollection<bool> _calls = [];

        public static (IInputMapper Mapper, BlockingCollection<bool> Calls) Create()
        {
            IInputMapper mapper = DispatchProxy.Create<IInputMapper, Mapper>();
            return (mapper, ((Mapper)(object)mapper)._calls);
        }

        protected override object? Invoke(MethodInfo? method, object?[]? args)
        {
            if (method?.Name == nameof(IInputMapper.SetProUnlocked))
            {
                _calls.Add((bool)args![0]!);
            }

            return method?.ReturnType is { IsValueType: true } type && type != typeof(void) ? Activator.CreateInstance(type) : null;
        }
    }
}
