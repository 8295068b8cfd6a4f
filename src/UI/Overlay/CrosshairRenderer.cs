/*
 * Each Draw call rebuilds the crosshair from scratch. It clears the canvas, turns the settings
 * into a frozen color brush and a black shade brush, then draws the chosen style around the offset
 * center as lines, dots or a ring. Each outlined piece adds its shade shape before its color
 * shape, so the color always draws on top.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using ControllerMapper.Mapping;

namespace ControllerMapper.UI.Overlay;

/// <summary>
/// Draws the crosshair into a transparent Canvas centered on the given point.
/// Drawn as vector primitives so color, opacity, size/gap and the optional outline all apply directly.
/// </summary>
public static class CrosshairRenderer
{
    public static void Draw(Canvas canvas, CrosshairSettings settings, Point center)
    {
        canvas.Children.Clear();

        // Any color string that IsColor rejects falls back to lime instead of being passed to
        // ConvertFromString.
        Color color = CrosshairSettings.IsColor(settings.Color) ? (Color)ColorConverter.ConvertFromString(settings.Color) : Colors.Lime;
        SolidColorBrush fill = Frozen(new SolidColorBrush(color) { Opacity = settings.Opacity });
        // A translucent black underlay keeps the crosshair visible over any backdrop when outlined.
        SolidColorBrush shade = Frozen(new SolidColorBrush(Color.FromArgb((byte)(settings.Opacity * 210f), 0, 0, 0)));

        double x = center.X + settings.OffsetX;
        double y = center.Y + settings.OffsetY;
        float reach = settings.Size / 2f;
        // Gap is capped at reach minus 2 so each arm keeps at least 2 units of length; e.g. Size
        // 20 gives reach 10, and a Gap of 12 is cut to 8, leaving arms from 8 to 10.
        float gap = Math.Min(settings.Gap, Math.Max(0f, reach - 2f));
        float thickness = settings.Thickness;

        // The shade line is 2 thicker and extended 1 at each end, giving a 1-unit border on every
        // side; it is added first because later children draw above earlier ones.
        void Line(double x1, double y1, double x2, double y2)
        {
            if (settings.Outline)
            {
                canvas.Children.Add(MakeLine(x1, y1, x2, y2, thickness + 2f, shade, 1.0));
            }
            canvas.Children.Add(MakeLine(x1, y1, x2, y2, thickness, fill, 0.0));
        }

        void Dot(double diameter)
        {
            if (settings.Outline)
            {
                Add(canvas, new Ellipse { Width = diameter + 2, Height = diameter + 2, Fill = shade }, x, y);
            }
            Add(canvas, new Ellipse { Width = diameter, Height = diameter, Fill = fill }, x, y);
        }

        void Ring()
        {
            if (settings.Outline)
            {
                Add(canvas, new Ellipse { Width = settings.Size + 2, Height = settings.Size + 2, Stroke = shade, StrokeThickness = thickness + 2 }, x, y);
            }
            Add(canvas, new Ellipse { Width = settings.Size, Height = settings.Size, Stroke = fill, StrokeThickness = thickness }, x, y);
        }

        switch (settings.Style)
        {
            case CrosshairStyle.Dot:
                // The lone dot is twice the thickness with a floor of 4, e.g. thickness 1.5 gives
                // 4 and thickness 3 gives 6.
                Dot(Math.Max(thickness * 2f, 4f));
                break;
            case CrosshairStyle.Circle:
                Ring();
                Dot(Math.Max(thickness, 2f));
                break;
            default:
                // The four arms run from gap out to reach on each side, leaving the middle open
                // for the optional CrossDot dot.
                Line(x - reach, y, x - gap, y);
                Line(x + gap, y, x + reach, y);
                Line(x, y - reach, x, y - gap);
                Line(x, y + gap, x, y + reach);
                if (settings.Style == CrosshairStyle.CrossDot)
                {
                    Dot(Math.Max(thickness * 1.5, 3));
                }
                break;
        }
    }

    /// <summary>
    /// Math.Sign yields a direction only along the axis the segment runs, so a horizontal arm from
    /// x-10 to x-3 with extend 1 becomes x-11 to x-2 while y is unchanged.
    /// </summary>
    private static Line MakeLine(double x1, double y1, double x2, double y2, double thickness, Brush brush, double outlineExtend)
    {
        // Underlay lines extend slightly at both ends so the black border caps the color line.
        double dx = Math.Sign(x2 - x1) * outlineExtend;
        double dy = Math.Sign(y2 - y1) * outlineExtend;
        return new Line { X1 = x1 - dx, Y1 = y1 - dy, X2 = x2 + dx, Y2 = y2 + dy, Stroke = brush, StrokeThickness = thickness, SnapsToDevicePixels = true };
    }

    /// <summary>
    /// Centers the shape by offsetting half its Width and Height, so shapes passed here need
    /// explicit Width and Height values.
    /// </summary>
    private static void Add(Canvas canvas, Shape shape, double centerX, double centerY)
    {
        Canvas.SetLeft(shape, centerX - shape.Width / 2);
        Canvas.SetTop(shape, centerY - shape.Height / 2);
        canvas.Children.Add(shape);
    }

    /// <summary>
    /// Freezes the brush and returns the same instance so it can be built inline; a frozen brush
    /// can no longer be modified.
    /// </summary>
    private static T Frozen<T>(T freezable) where T : Freezable
    {
        freezable.Freeze();
        return freezable;
    }
}
