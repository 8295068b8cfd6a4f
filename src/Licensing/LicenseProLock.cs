using ControllerMapper.Mapping;

namespace ControllerMapper.Licensing;

/// <summary>
/// Keeps the mapper's Pro features locked unless the licence is Pro: applies the licence status at
/// once, follows its changes, and rechecks a stored key with the server at once and then every
/// <see cref="LicenseConfig.RevalidateEvery"/>. A Checking status leaves the lock as it is, so a
/// recheck does not drop a Pro user's held outputs while the answer is pending.
/// </summary>
public sealed class LicenseProLock : IDisposable
{
    private readonly LicenseService _license;
    private readonly IInputMapper _mapper;
    private readonly ITimer _recheck;

    public LicenseProLock(LicenseService license, IInputMapper mapper)
    {
        _license = license;
        _mapper = mapper;
        _mapper.SetProUnlocked(_license.Status.IsPro);
        _license.Changed += OnChanged;
        _recheck = TimeProvider.System.CreateTimer(_ => Recheck(), null, TimeSpan.Zero, _license.Config.RevalidateEvery);
    }

    public void Dispose()
    {
        _recheck.Dispose();
        _license.Changed -= OnChanged;
    }

    /// <summary>
    /// Only a stored key is rechecked, as the licence page's Recheck does. RefreshAsync reports
    /// failures in the status and never throws.
    /// </summary>
    private void Recheck()
    {
        if (_license.Status.MaskedKey is not null)
        {
            _ = _license.RefreshAsync();
        }
    }

    private void OnChanged(object? sender, EventArgs e)
    {
        LicenseStatus status = _license.Status;
        if (status.State != LicenseState.Checking)
        {
            _mapper.SetProUnlocked(status.IsPro);
        }
    }
}
