using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using ControllerMapper.Mapping;

namespace ControllerMapper.UI.Overlay;

/// <summary>
/// A transparent, topmost, click-through window over the primary screen that draws the mapper's
/// crosshair and its open radial menu. The start creates it with the mapper and shows it; closing
/// it unhooks it from the mapper.
/// </summary>
public partial class OverlayWindow
{
    private const int GwlExStyle = -20;
    private const int WsExTransparent = 0x00000020;
    private const int WsExToolWindow = 0x00000080;
    private const int WsExLayered = 0x00080000;
    private const int WsExNoActivate = 0x08000000;

    private readonly IInputMapper _mapper;

    public OverlayWindow(IInputMapper mapper)
    {
        InitializeComponent();
        _mapper = mapper;
        Left = 0;
        Top = 0;
        Width = SystemParameters.PrimaryScreenWidth;
        Height = SystemParameters.PrimaryScreenHeight;

        // The mapper raises these on its own threads, so each redraw is posted to this window's
        // dispatcher.
        _mapper.MappingsChanged += OnCrosshairChanged;
        _mapper.ProUnlockedChanged += OnCrosshairChanged;
        _mapper.RadialMenuChanged += OnRadialMenuChanged;
        SourceInitialized += OnSourceInitialized;
        SizeChanged += (_, _) => Redraw();
        Closed += OnClosed;
    }

    private Point Center => new(ActualWidth / 2, ActualHeight / 2);

    private void OnSourceInitialized(object? sender, EventArgs e)
    {
        // Transparent to the mouse, never activated and kept off Alt+Tab, so the game under it
        // keeps every click and the focus.
        var handle = new WindowInteropHelper(this).Handle;
        SetWindowLong(handle, GwlExStyle,
            GetWindowLong(handle, GwlExStyle) | WsExTransparent | WsExToolWindow | WsExLayered | WsExNoActivate);
    }

    private void OnCrosshairChanged(object? sender, EventArgs e) => Dispatcher.BeginInvoke(DrawCrosshair);

    private void OnRadialMenuChanged(object? sender, EventArgs e) => Dispatcher.BeginInvoke(DrawRadial);

    private void Redraw()
    {
        DrawCrosshair();
        DrawRadial();
    }

    private void DrawCrosshair()
    {
        var settings = _mapper.GetCrosshair();
        // The crosshair is a Pro feature: it is drawn only while Pro is unlocked.
        if (!settings.IsEnabled || !_mapper.ProUnlocked)
        {
            CrosshairLayer.Children.Clear();
            return;
        }

        CrosshairRenderer.Draw(CrosshairLayer, settings, Center);
    }

    private void DrawRadial() => RadialRenderer.Draw(RadialLayer, _mapper.GetRadialMenuState(), Center);

    private void OnClosed(object? sender, EventArgs e)
    {
        _mapper.MappingsChanged -= OnCrosshairChanged;
        _mapper.ProUnlockedChanged -= OnCrosshairChanged;
        _mapper.RadialMenuChanged -= OnRadialMenuChanged;
    }

    [DllImport("user32.dll", EntryPoint = "GetWindowLongW")]
    private static extern int GetWindowLong(IntPtr hWnd, int nIndex);

    [DllImport("user32.dll", EntryPoint = "SetWindowLongW")]
    private static extern int SetWindowLong(IntPtr hWnd, int nIndex, int dwNewLong);
}
