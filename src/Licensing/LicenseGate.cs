using ControllerMapper.Mapping;

namespace ControllerMapper.Licensing;

/// <summary>
/// Holds the mapper's Pro features to the licence: sets the lock from the stored status at once, so the
/// start creates this before it enables the mapper, follows <see cref="LicenseService.Changed"/>, and
/// rechecks the licence now and then every <see cref="LicenseConfig.RevalidateEvery"/>.
/// </summary>
public sealed class LicenseGate : IDisposable
{
    private readonly LicenseService _service;
    private readonly IInputMapper _mapper;
    private readonly Timer _recheck;

    public LicenseGate(LicenseService service, IInputMapper mapper)
    {
        _service = service;
        _mapper = mapper;
        _mapper.SetProUnlocked(service.Status.IsPro);
        _service.Changed += OnChanged;
        // RefreshAsync reports every failure in the status, so its task is not awaited here.
        _recheck = new Timer(_ => _ = _service.RefreshAsync(), null, TimeSpan.Zero, service.Config.RevalidateEvery);
    }

    public void Dispose()
    {
        _recheck.Dispose();
        _service.Changed -= OnChanged;
    }

    private void OnChanged(object? sender, EventArgs e)
    {
        LicenseStatus status = _service.Status;
        // A running check leaves the lock as it is, so a recheck does not drop Pro in the middle of a game.
        if (status.State != LicenseState.Checking)
        {
            _mapper.SetProUnlocked(status.IsPro);
        }
    }
}
