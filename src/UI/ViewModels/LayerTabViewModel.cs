/*
 * Presents a shift layer as a tab, with a null layer standing for the base layer. Title and
 * Subtitle are built from the layer through Localizer. IsLive is a separate flag the tab only
 * stores.
 */
using System;
using ControllerMapper.Core.Mvvm;
using ControllerMapper.Localization;
using ControllerMapper.Mapping;

namespace ControllerMapper.UI.ViewModels;

public sealed class LayerTabViewModel : ObservableObject
{
    private bool _isLive;

    public LayerTabViewModel(ShiftLayer? layer) => Layer = layer;
    public ShiftLayer? Layer { get; private set; }
    public Guid? Id => Layer?.Id;
    public bool IsBase => Layer == null;
    public string Title => Layer?.Name ?? Localizer.T("Layer.Base");

    /// <summary>
    /// Hold layers use the hold text and other modes use the toggle text, each with the shift
    /// button's display name filled in.
    /// </summary>
    public string Subtitle => Layer == null
        ? Localizer.T("Layer.Base.Subtitle")
        : Localizer.F(Layer.Mode == ShiftLayerMode.Hold ? "Layer.HoldSubtitle" : "Layer.ToggleSubtitle", ControllerInputCatalog.DisplayName(Layer.ShiftButton));

    public bool IsLive
    {
        get => _isLive;
        set => SetProperty(ref _isLive, value);
    }

    public void Update(ShiftLayer? layer)
    {
        Layer = layer;
        // Every property here derives from Layer, so an empty name is passed to notify all of them
        // at once.
        OnPropertyChanged(string.Empty);
    }
}
