/*
 * Turns a radial menu state into shapes on a canvas. A null state leaves the canvas empty.
 * Otherwise each slice becomes a ring-segment path with a centered label, and a hub with the menu
 * name is drawn last so it sits above the slices. Sector builds each segment's outline from points
 * that PointAt places around the center. All brushes are static and frozen, so every call shares
 * them.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using ControllerMapper.Mapping;

namespace ControllerMapper.UI.Overlay;

/// <summary>
/// Draws the radial wheel into a transparent Canvas. This only turns the picked state into shapes,
/// so it never reads or writes pointer/game state itself.
/// </summary>
public static class RadialRenderer
{
    /// <summary>
    /// These two radii bound the band that each slice fills; labels sit at their average, 113.
    /// </summary>
    private const double OuterRadius = 170.0;
    private const double InnerRadius = 56.0;

    /// <summary>
    /// Created and frozen once when the type is first used, then reused by every Draw call.
    /// </summary>
    private static readonly Brush SliceFill = Frozen(new SolidColorBrush(Color.FromArgb(216, 21, 18, 48)));
    private static readonly Brush SliceEdge = Frozen(new SolidColorBrush(Color.FromArgb(255, 59, 53, 102)));
    private static readonly Brush PickedFill = Frozen(new SolidColorBrush(Color.FromArgb(240, 164, 139, 255)));
    private static readonly Brush PickedText = Frozen(new SolidColorBrush(Color.FromRgb(19, 12, 51)));
    private static readonly Brush LabelText = Frozen(new SolidColorBrush(Color.FromRgb(241, 239, 255)));
    private static readonly Brush HubFill = Frozen(new SolidColorBrush(Color.FromArgb(232, 12, 10, 32)));

    public static void Draw(Canvas canvas, RadialMenuState? state, Point center)
    {
        canvas.Children.Clear();
        if (state == null)
        {
            return;
        }

        RadialSlice[] slices = state.Menu.Slices;
        // The circle is split evenly with slice 0 centered straight up; e.g. 8 slices give 45°
        // steps, so slice 1 is centered at 45° and spans 23.5° to 66.5° after the gap trim. With
        // no slices the loop draws nothing and only the hub appears.
        double stepDegrees = 360.0 / slices.Length;

        for (int index = 0; index < slices.Length; index++)
        {
            // A SelectedIndex that matches no slice index leaves every slice unhighlighted.
            bool picked = index == state.SelectedIndex;
            double mid = index * stepDegrees;
            double start = mid - stepDegrees / 2.0 + 1.0; // 1° gap so the slices are separable
            double end = mid + stepDegrees / 2.0 - 1.0;

            var path = new Path
            {
                Data = Sector(center, start, end),
                Fill = picked ? PickedFill : SliceFill,
                Stroke = SliceEdge,
                StrokeThickness = 1
            };
            canvas.Children.Add(path);

            // Label sits mid-band so it never collides with the hub.
            Point labelPoint = PointAt(center, (InnerRadius + OuterRadius) / 2.0, mid);
            var label = new TextBlock
            {
                Text = slices[index].Label,
                Foreground = picked ? PickedText : LabelText,
                FontSize = 15,
                FontWeight = FontWeights.SemiBold,
                TextAlignment = TextAlignment.Center,
                TextWrapping = TextWrapping.Wrap,
                MaxWidth = 96
            };
            // Measure has to run before DesiredSize is read; capping width at 96 makes wrapped
            // labels report their real height, so the vertical centering below holds for
            // multi-line text.
            label.Measure(new Size(96.0, double.PositiveInfinity));
            Canvas.SetLeft(label, labelPoint.X - label.DesiredSize.Width / 2.0);
            Canvas.SetTop(label, labelPoint.Y - label.DesiredSize.Height / 2.0);
            canvas.Children.Add(label);
        }

        // Center hub shows the active menu name, so swapping menus is obvious at a glance.
        var hub = new Ellipse { Width = 100, Height = 100, Fill = HubFill, Stroke = SliceEdge, StrokeThickness = 1 };
        // The hub has radius 50, just inside the 56 inner radius, so a thin empty ring remains
        // between hub and slices.
        Canvas.SetLeft(hub, center.X - hub.Width / 2.0);
        Canvas.SetTop(hub, center.Y - hub.Height / 2.0);
        canvas.Children.Add(hub);

        var name = new TextBlock
        {
            Text = state.Menu.Name,
            Foreground = LabelText,
            FontSize = 12,
            TextAlignment = TextAlignment.Center,
            TextWrapping = TextWrapping.Wrap,
            MaxWidth = 88
        };
        // Wrapping at 88 keeps the name inside the 100-unit hub, and the measured size centers it
        // on the hub.
        name.Measure(new Size(name.MaxWidth, double.PositiveInfinity));
        Canvas.SetLeft(name, center.X - name.DesiredSize.Width / 2.0);
        Canvas.SetTop(name, center.Y - name.DesiredSize.Height / 2.0);
        canvas.Children.Add(name);
    }

    /// <summary>
    /// The outline runs outward along the start edge, clockwise along the outer arc, inward along
    /// the end edge, then counterclockwise along the inner arc back to the start, where IsClosed
    /// closes the shape.
    /// </summary>
    private static Geometry Sector(Point center, double fromDegrees, double toDegrees)
    {
        // A single slice spans -179° to 179°, i.e. 358°, so both arcs must take the long way
        // round; with two slices each spans 178° and uses the short arc.
        bool largeArc = (toDegrees - fromDegrees) > 180.0;

        var figure = new PathFigure
        {
            StartPoint = PointAt(center, InnerRadius, fromDegrees),
            IsClosed = true
        };
        figure.Segments.Add(new LineSegment(PointAt(center, OuterRadius, fromDegrees), true));
        figure.Segments.Add(new ArcSegment(PointAt(center, OuterRadius, toDegrees), new Size(OuterRadius, OuterRadius), 0,
            largeArc, SweepDirection.Clockwise, true));
        figure.Segments.Add(new LineSegment(PointAt(center, InnerRadius, toDegrees), true));
        figure.Segments.Add(new ArcSegment(PointAt(center, InnerRadius, fromDegrees), new Size(InnerRadius, InnerRadius), 0,
            largeArc, SweepDirection.Counterclockwise, true));

        var geometry = new PathGeometry(new[] { figure });
        // Frozen so the finished geometry can no longer be changed once handed to the Path.
        geometry.Freeze();
        return geometry;
    }

    // 0° points straight up, angles grow clockwise.
    private static Point PointAt(Point center, double radius, double degrees)
    {
        double radians = degrees * Math.PI / 180.0;
        // Sine for x and negated cosine for y map angles onto screen coordinates, whose y grows
        // downward; e.g. 90° at radius r lands at (center.X + r, center.Y).
        return new Point(center.X + radius * Math.Sin(radians), center.Y - radius * Math.Cos(radians));
    }

    /// <summary>
    /// The same freeze-and-return helper, used here to initialize the static brush fields.
    /// </summary>
    private static T Frozen<T>(T freezable) where T : Freezable
    {
        freezable.Freeze();
        return freezable;
    }
}
