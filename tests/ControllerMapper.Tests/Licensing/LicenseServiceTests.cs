using System.Buffers.Text;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Security.Cryptography;
using System.Text.Json;

using ControllerMapper.Input;
using ControllerMapper.Keyboard;
using ControllerMapper.Licensing;
using ControllerMapper.Mapping;
using ControllerMapper.Mouse;
using ControllerMapper.Services.Logging;
using ControllerMapper.Stubs.LicenseServer;

namespace ControllerMapper.Tests.Licensing;

public sealed class LicenseServiceTests : IDisposable
{
    private const string Machine = "test-machine-001";
    /// <summary>
    /// This folder is created at once, so Dispose can delete it without checking.
    /// </summary>
    private readonly string _folder = Directory.CreateTempSubdirectory("license-tests-").FullName;
    private readonly RefusingLicenseServer _server = new();
    private readonly ECDsa _signer = ECDsa.Create(ECCurve.NamedCurves.nistP256);
    private readonly Clock _clock = new();

    public void Dispose()
    {
        _server.Dispose();
        _signer.Dispose();
        Directory.Delete(_folder, recursive: true);
    }

    private string StorePath => Path.Combine(_folder, "license.json");

    [Fact]
    public async Task ActivatingAKeyIsRefusedByTheServerNothingIsStoredAndTheMapperStaysLocked()
    {
        LicenseService service = new(LicenseConfig.Default with { ApiBaseUrl = _server.BaseUrl }, storageFolder: _folder, machineFingerprint: Machine);
        List<LicenseState> seen = [];
        service.Changed += (_, _) => seen.Add(service.Status.State);
        using ControllerInputMapper mapper = Mapper();
        using LicenseGate gate = new(service, mapper);
        Assert.False(mapper.ProUnlocked);

        // The server receives the key with its spaces trimmed.
        LicenseStatus status = await service.ActivateAsync("  ABCD-1234-EFGH  ");

        Assert.Equal((LicenseState.Free, LicenseProblem.InvalidKey), (status.State, status.Problem));
        Assert.False(mapper.ProUnlocked);
        Assert.Null(status.MaskedKey);
        // Changed fires once for Checking and once for the result.
        Assert.Equal([LicenseState.Checking, LicenseState.Free], seen);
        // A refused key leaves no store file.
        Assert.False(File.Exists(StorePath));
        (string path, IReadOnlyDictionary<string, string> form) = Assert.Single(_server.Requests);
        Assert.Equal("/v1/licenses/activate", path);
        Assert.Equal("ABCD-1234-EFGH", form["license_key"]);
        Assert.Equal(Machine, form["instance_name"]);
    }

    [Fact]
    public async Task AServerThatCannotBeReachedGivesTheUnreachableProblem()
    {
        // Binding port 0 and stopping leaves a loopback port nothing listens on, so the request
        // fails to connect.
        TcpListener closed = new(IPAddress.Loopback, 0);
        closed.Start();
        int port = ((IPEndPoint)closed.LocalEndpoint).Port;
        closed.Stop();
        LicenseService service = new(LicenseConfig.Default with { ApiBaseUrl = $"http://{IPAddress.Loopback}:{port}" }, storageFolder: _folder, machineFingerprint: Machine);

        LicenseStatus status = await service.ActivateAsync("ABCD-1234-EFGH");

        Assert.Equal((LicenseState.Free, LicenseProblem.Unreachable), (status.State, status.Problem));
    }

    [Fact]
    public void OnlyAStoredTokenItsSignatureVouchesForUnlocksPro()
    {
        // The status comes from the stored token alone, without a request.
        Store(Token(_signer, Machine, _clock.Now.AddDays(-1)));
        Assert.Equal(LicenseState.Active, Service().Status.State);

        using ECDsa other = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        string genuine = Token(_signer, Machine, _clock.Now.AddDays(-1));
        string[] forgeries =
        [
            Token(other, Machine, _clock.Now.AddDays(-1)),
            Token(_signer, "another-machine", _clock.Now.AddDays(-1)),
            Token(_signer, Machine, _clock.Now).Split('.')[0] + "." + genuine.Split('.')[1],
        ];
        foreach (string forgery in forgeries)
        {
            Store(forgery);
            LicenseStatus status = Service().Status;
            Assert.Equal((LicenseState.Free, LicenseProblem.BadSignature, false), (status.State, status.Problem, status.IsPro));
        }
    }

    [Fact]
    public async Task AVerifiedCheckHoldsOfflineOnlyForTheGrace()
    {
        TcpListener closed = new(IPAddress.Loopback, 0);
        closed.Start();
        string unreachable = $"http://{IPAddress.Loopback}:{((IPEndPoint)closed.LocalEndpoint).Port}";
        closed.Stop();
        // Checked six days ago; the offline grace runs seven days from checked_at, so it ends one
        // day from now.
        Store(Token(_signer, Machine, _clock.Now.AddDays(-6)));

        LicenseStatus offline = await Service(unreachable).RefreshAsync();
        Assert.Equal((LicenseState.ActiveOffline, LicenseProblem.Unreachable, true), (offline.State, offline.Problem, offline.IsPro));
        Assert.Equal(_clock.Now.AddDays(1), offline.GraceEndsAt);

        // At exactly the end of the grace, Pro is already over.
        _clock.Now = _clock.Now.AddDays(1);
        LicenseStatus ended = await Service(unreachable).RefreshAsync();
        Assert.Equal((LicenseState.Free, LicenseProblem.Unreachable, false), (ended.State, ended.Problem, ended.IsPro));

        // Now is a day before checked_at; a check time ahead of the clock does not keep Pro.
        _clock.Now = _clock.Now.AddDays(-8);
        LicenseStatus setBack = await Service(unreachable).RefreshAsync();
        Assert.False(setBack.IsPro);
    }

    [Fact]
    public async Task ARefusedRecheckEndsProButKeepsTheKeyUntilItIsRemoved()
    {
        Store(Token(_signer, Machine, _clock.Now.AddHours(-25)));
        LicenseService service = Service();

        LicenseStatus refused = await service.RefreshAsync();
        Assert.Equal((LicenseState.Free, LicenseProblem.InvalidKey), (refused.State, refused.Problem));
        // The masked key shows four bullets and the stored key's last four characters.
        Assert.Equal("••••5678", refused.MaskedKey);
        // The refusal is stored, so a fresh service also starts Free.
        Assert.Equal(LicenseState.Free, Service().Status.State);
        // The recheck sends the stored instance id.
        Assert.Equal("inst-1", _server.Requests.Single().Form["instance_id"]);

        LicenseStatus removed = await service.DeactivateAsync();
        Assert.Equal((LicenseState.Free, null), (removed.State, removed.MaskedKey));
        Assert.False(File.Exists(StorePath));
    }

    [Fact]
    public async Task TheGateSetsTheLockFromTheStoredLicenceThenFollowsTheStartUpRecheck()
    {
        Store(Token(_signer, Machine, _clock.Now.AddDays(-1)));
        using ControllerInputMapper mapper = Mapper();
        // Starting locked makes the gate's unlock from the stored token raise a change.
        mapper.SetProUnlocked(false);
        List<bool> unlocked = [];
        // Continuations run asynchronously, so the awaiting test does not resume inside the event
        // handler on the recheck's thread.
        TaskCompletionSource relocked = new(TaskCreationOptions.RunContinuationsAsynchronously);
        mapper.ProUnlockedChanged += (_, _) =>
        {
            unlocked.Add(mapper.ProUnlocked);
            if (!mapper.ProUnlocked)
            {
                relocked.TrySetResult();
            }
        };

        using LicenseGate gate = new(Service(), mapper);
        await relocked.Task.WaitAsync(TimeSpan.FromSeconds(10));

        // First the gate unlocks from the stored token, then the refused start-up validate locks
        // again.
        Assert.Equal([true, false], unlocked);
        Assert.Equal("/v1/licenses/validate", _server.Requests.Single().Path);
    }

    [Theory]
    [InlineData(0L, 100002L, "key")]
    [InlineData(100001L, 0L, "key")]
    [InlineData(100001L, 100002L, "")]
    public async Task AConfigWithoutStoreProductOrKeyIsNotConfigured(long store, long product, string key)
    {
        LicenseConfig config = LicenseConfig.Default with { StoreId = store, ProductId = product, ApiBaseUrl = _server.BaseUrl };
        // Only the empty-key row replaces the signing key; the other rows keep the default. Each
        // of the three gives NotConfigured before any request is sent.
        LicenseService service = new(key.Length == 0 ? config with { SigningPublicKey = key } : config, storageFolder: _folder);

        LicenseStatus status = await service.ActivateAsync("ABCD-1234-EFGH");

        Assert.Equal(LicenseState.NotConfigured, status.State);
        Assert.False(status.IsPro);
        Assert.Empty(_server.Requests);
    }

    private LicenseService Service(string? apiBaseUrl = null) => new(
        LicenseConfig.Default with
        {
            ApiBaseUrl = apiBaseUrl ?? _server.BaseUrl,
            SigningPublicKey = Convert.ToBase64String(_signer.ExportSubjectPublicKeyInfo()),
        },
        storageFolder: _folder,
        clock: _clock,
        machineFingerprint: Machine);

    /// <summary>
    /// Key, instance id and token are what the service reads back; the key's last four characters
    /// show up in MaskedKey.
    /// </summary>
    private void Store(string token) => File.WriteAllText(StorePath, JsonSerializer.Serialize(new
    {
        Key = "WXYZ-1234-5678",
        InstanceId = "inst-1",
        Token = token,
        PlanName = "Pro",
        Email = "user@example.com",
        Problem = "None",
    }));

    /// <summary>A token in the form LicenseService documents, signed here by the test's own key.</summary>
    private static string Token(ECDsa key, string machine, DateTimeOffset checkedAt)
    {
        byte[] payload = JsonSerializer.SerializeToUtf8Bytes(new Dictionary<string, object?>
        {
            ["instance_id"] = "inst-1",
            ["machine"] = machine,
            ["status"] = "active",
            ["store_id"] = LicenseConfig.Default.StoreId,
            ["product_id"] = LicenseConfig.Default.ProductId,
            ["expires_at"] = null,
            ["checked_at"] = checkedAt.ToUnixTimeSeconds(),
        });
        // base64url(payload) + "." + base64url(signature over the payload bytes); ECDsa.SignData
        // gives r‖s, 64 bytes on P-256.
        return Base64Url.EncodeToString(payload) + "." + Base64Url.EncodeToString(key.SignData(payload, HashAlgorithmName.SHA256));
    }

    private static ControllerInputMapper Mapper() => new(
        Inert.Of<IControllerProvider>(), Inert.Of<IKeyboardOutput>(), Inert.Of<IMouseOutput>(), Inert.Of<IAppLogger>());

    /// <summary>An interface whose members do nothing and return defaults.</summary>
    public class Inert : DispatchProxy
    {
        public static T Of<T>() where T : class => Create<T, Inert>();

        protected override object? Invoke(MethodInfo? method, object?[]? args) =>
            method!.ReturnType.IsValueType && method.ReturnType != typeof(void) ? Activator.CreateInstance(method.ReturnType) : null;
    }

    private sealed class Clock : TimeProvider
    {
        /// <summary>
        /// A fixed start time; only GetUtcNow is replaced, so timers still follow the base
        /// TimeProvider.
        /// </summary>
        public DateTimeOffset Now { get; set; } = new(2030, 1, 15, 12, 0, 0, TimeSpan.Zero);

        public override DateTimeOffset GetUtcNow() => Now;
    }
}
