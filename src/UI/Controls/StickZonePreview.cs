using System;
using System.Windows;
using System.Windows.Media;

namespace ControllerMapper.UI.Controls;

/// <summary>
/// Redrawable stick-vs-deadzone indicator: a circle representing the full
/// stick range with an inner ring for the deadzone threshold and an arrow
/// for the current axes. Rendered with DrawingContext rather than XAML so
/// it can be redrawn cheaply as the user drags a slider.
/// </summary>
public sealed class StickZonePreview : FrameworkElement
{
    public static readonly DependencyProperty DeadzoneProperty =
        DependencyProperty.Register(nameof(Deadzone), typeof(double), typeof(StickZonePreview),
            new FrameworkPropertyMetadata(0.15, FrameworkPropertyMetadataOptions.AffectsRender, null, CoerceUnit));

    public static readonly DependencyProperty StickXProperty =
        DependencyProperty.Register(nameof(StickX), typeof(double), typeof(StickZonePreview),
            new FrameworkPropertyMetadata(0.0, FrameworkPropertyMetadataOptions.AffectsRender));

    public static readonly DependencyProperty StickYProperty =
        DependencyProperty.Register(nameof(StickY), typeof(double), typeof(StickZonePreview),
            new FrameworkPropertyMetadata(0.0, FrameworkPropertyMetadataOptions.AffectsRender));

    public static readonly DependencyProperty AccentBrushProperty =
        DependencyProperty.Register(nameof(AccentBrush), typeof(Brush), typeof(StickZonePreview),
            new FrameworkPropertyMetadata(new SolidColorBrush(Color.FromRgb(164, 139, 255)),
                FrameworkPropertyMetadataOptions.AffectsRender));

    public static readonly DependencyProperty LineBrushProperty =
        DependencyProperty.Register(nameof(LineBrush), typeof(Brush), typeof(StickZonePreview),
            new FrameworkPropertyMetadata(Brushes.DimGray, FrameworkPropertyMetadataOptions.AffectsRender));

    public double Deadzone
    {
        get => (double)GetValue(DeadzoneProperty);
        set => SetValue(DeadzoneProperty, value);
    }

    public double StickX
    {
        get => (double)GetValue(StickXProperty);
        set => SetValue(StickXProperty, value);
    }

    public double StickY
    {
        get => (double)GetValue(StickYProperty);
        set => SetValue(StickYProperty, value);
    }

    public Brush AccentBrush
    {
        get => (Brush)GetValue(AccentBrushProperty);
        set => SetValue(AccentBrushProperty, value);
    }

    public Brush LineBrush
    {
        get => (Brush)GetValue(LineBrushProperty);
        set => SetValue(LineBrushProperty, value);
    }

    /// <summary>
    /// Applied only to Deadzone; stick values are clamped at render time instead.
    /// </summary>
    private static object CoerceUnit(DependencyObject _, object value)
        => Math.Clamp((double)value, 0.0, 1.0);

    protected override Size MeasureOverride(Size availableSize)
    {
        // Square shape; honor the smaller finite dimension so the preview
        // doesn't try to grab infinite space when the host has none.
        double w = double.IsInfinity(availableSize.Width) ? 180 : availableSize.Width;
        double h = double.IsInfinity(availableSize.Height) ? 180 : availableSize.Height;
        // A zero or smaller finite dimension wins, so the preview stays square.
        double size = Math.Min(w, h);
        return new Size(size, size);
    }

    protected override void OnRender(DrawingContext dc)
    {
        base.OnRender(dc);

        double cx = ActualWidth / 2.0;
        double cy = ActualHeight / 2.0;
        // Inset by 6 px from the smaller half-dimension, e.g. 180 x 180 gives r = 84.
        double r = Math.Min(ActualWidth, ActualHeight) / 2.0 - 6;
        // Below r = 20 (a side under 52 px) nothing is drawn at all.
        if (r < 20) return;

        var center = new Point(cx, cy);

        // Pull the accent color components without leaving WPF brush land.
        var accentColor = AccentBrush is SolidColorBrush s ? s.Color : Color.FromRgb(164, 139, 255);

        var linePen = new Pen(LineBrush, 1);
        var thinPen = new Pen(LineBrush, 1) { DashStyle = new DashStyle(new[] { 2.0, 4.0 }, 0) };

        // Outer circle: full stick range.
        dc.DrawEllipse(new SolidColorBrush(Color.FromArgb(255, 18, 15, 42)), linePen, center, r, r);
        // Faint quarter circles for visual scale.
        double[] scales = { 0.25, 0.50, 0.75 };
        foreach (var scale in scales)
        {
            dc.DrawEllipse(null, thinPen, center, r * scale, r * scale);
        }
        // Cross axes.
        dc.DrawLine(linePen, new Point(cx - r, cy), new Point(cx + r, cy));
        dc.DrawLine(linePen, new Point(cx, cy - r), new Point(cx, cy + r));

        // Deadzone threshold circle.
        double dz = r * Deadzone;
        // The fill tints with the SolidColorBrush color, or the fallback color for other brushes.
        // The outline uses AccentBrush itself.
        dc.DrawEllipse(
            new SolidColorBrush(Color.FromArgb(64, accentColor.R, accentColor.G, accentColor.B)),
            new Pen(AccentBrush, 1.4),
            center, dz, dz);

        // Current stick position. Clamp to the outer circle, scaled to the
        // visual radius so a fully-pushed stick lands dead at the outer ring.
        double sx = Math.Clamp(StickX, -1.0, 1.0);
        double sy = Math.Clamp(StickY, -1.0, 1.0);
        double length = Math.Sqrt(sx * sx + sy * sy);
        double mag = Math.Min(1.0, length);
        if (length > 1.0) { sx /= length; sy /= length; }
        // Screen Y grows downward, so positive StickY is drawn above the center. With r = 84 and
        // StickY = 0.5 the dot sits 42 px above center.
        var pos = new Point(cx + sx * r, cy - sy * r);

        // Arrow / dot for current position.
        bool inside = mag <= Deadzone;
        var indicatorBrush = inside
            ? new SolidColorBrush(Color.FromArgb(160, 157, 153, 191))
            : AccentBrush;
        if (!inside)
        {
            // The line is drawn before the dot so the dot covers its end.
            dc.DrawLine(new Pen(AccentBrush, 1.2), center, pos);
        }
        dc.DrawEllipse(indicatorBrush, new Pen(Brushes.Black, 1.5), pos, 6.5, 6.5);
    }
}
