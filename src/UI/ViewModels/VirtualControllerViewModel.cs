using ControllerMapper.Core.Mvvm;
using ControllerMapper.Localization;
using ControllerMapper.Mapping;
using ControllerMapper.VirtualController;

namespace ControllerMapper.UI.ViewModels;

/// <summary>One entry in the virtual pad type picker.</summary>
public sealed record VirtualControllerTypeOption(VirtualControllerType Type) : ILocalizedItem
{
    public string DisplayText => Localizer.T($"VirtualPad.Type.{Type}");
}

/// <summary>
/// The virtual pad panel, shared by the shell and the mapping page: the chosen type goes to the
/// mapper, which plugs the pad in while it maps, and the pad's status is shown as text.
/// </summary>
public sealed class VirtualControllerViewModel : ObservableObject, IDisposable
{
    private readonly IInputMapper _mapper;
    private readonly IVirtualController? _virtualController;
    // Captured on the UI thread that builds the view model; the pad raises its status on its own
    // worker thread.
    private readonly SynchronizationContext? _uiContext = SynchronizationContext.Current;

    /// <summary>
    /// With no virtual controller the type is still stored in the mapper (and so in the profile),
    /// and the status says the pad is unavailable.
    /// </summary>
    public VirtualControllerViewModel(IInputMapper mapper, IVirtualController? virtualController)
    {
        _mapper = mapper;
        _virtualController = virtualController;
        // A loaded profile changes the type too, and announces it as a mapping change.
        _mapper.MappingsChanged += OnMappingsChanged;
        if (_virtualController is not null)
        {
            _virtualController.StatusChanged += OnStatusChanged;
        }
    }

    public IReadOnlyList<VirtualControllerTypeOption> Types { get; } =
    [
        new(VirtualControllerType.Off),
        new(VirtualControllerType.Xbox360),
        new(VirtualControllerType.DualShock4),
    ];

    public VirtualControllerType SelectedType
    {
        get => _mapper.GetVirtualControllerType();
        set => _mapper.SetVirtualControllerType(value);
    }

    public string StatusText
    {
        get
        {
            if (_virtualController is null)
            {
                return Localizer.T("VirtualPad.Status.Unavailable");
            }

            VirtualControllerStatus status = _virtualController.Status;
            string type = Localizer.T($"VirtualPad.Type.{status.Type}");
            return status.State switch
            {
                VirtualControllerState.Connecting => Localizer.F("VirtualPad.Status.Connecting", type),
                // The slot is zero-based and shown one-based.
                VirtualControllerState.Connected when status.XInputSlot is { } slot => Localizer.F("VirtualPad.Status.ConnectedSlot", type, slot + 1),
                VirtualControllerState.Connected => Localizer.F("VirtualPad.Status.Connected", type),
                VirtualControllerState.Error => Localizer.F("VirtualPad.Status.Error", status.ErrorMessage ?? string.Empty),
                _ => Localizer.T("VirtualPad.Status.Ready"),
            };
        }
    }

    public void Dispose()
    {
        _mapper.MappingsChanged -= OnMappingsChanged;
        if (_virtualController is not null)
        {
            _virtualController.StatusChanged -= OnStatusChanged;
        }
    }

    private void OnMappingsChanged(object? sender, EventArgs e) => RunOnUiThread(() => OnPropertyChanged(nameof(SelectedType)));

    private void OnStatusChanged(object? sender, EventArgs e) => RunOnUiThread(() => OnPropertyChanged(nameof(StatusText)));

    /// <summary>Runs inline when there is no UI context or this is already its thread.</summary>
    private void RunOnUiThread(Action action)
    {
        if (_uiContext is null || SynchronizationContext.Current == _uiContext)
        {
            action();
            return;
        }

        _uiContext.Post(_ => action(), null);
    }
}
