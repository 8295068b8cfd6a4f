/*
 * Draws a preview of an axis response, with input on the horizontal and output on the vertical. It
 * paints a deadzone band, quarter grid lines, a dashed linear reference and the curve itself.
 * Every dependency property carries AffectsRender, so any change redraws through OnRender.
 * ResponseCurve and Deadzone are clamped by coerce callbacks before OnRender reads them.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Media;


namespace ControllerMapper.UI.Controls;

/// <summary>Small custom preview for the current axis response curve.</summary>
public sealed class ResponseCurvePreview : FrameworkElement
{
    /// <summary>
    /// This is the exponent applied to the input after the deadzone. It defaults to 1.5 and is
    /// coerced into 0.25–3. With no deadzone, values above 1 bow the curve below the diagonal and
    /// values below 1 bow it above.
    /// </summary>
    public static readonly DependencyProperty ResponseCurveProperty =
        DependencyProperty.Register(
            nameof(ResponseCurve),
            typeof(double),
            typeof(ResponseCurvePreview),
            new FrameworkPropertyMetadata(
                1.5,
                FrameworkPropertyMetadataOptions.AffectsRender,
                propertyChangedCallback: null,
                coerceValueCallback: CoerceResponseCurve));

    /// <summary>
    /// This is the fraction of the input range treated as zero. It defaults to 0.15 and is capped
    /// at 0.95, so the rescale divisor 1 - Deadzone stays at least 0.05.
    /// </summary>
    public static readonly DependencyProperty DeadzoneProperty =
        DependencyProperty.Register(
            nameof(Deadzone),
            typeof(double),
            typeof(ResponseCurvePreview),
            new FrameworkPropertyMetadata(
                0.15,
                FrameworkPropertyMetadataOptions.AffectsRender,
                propertyChangedCallback: null,
                coerceValueCallback: CoerceDeadzone));

    public static readonly DependencyProperty CurveBrushProperty =
        DependencyProperty.Register(
            nameof(CurveBrush),
            typeof(Brush),
            typeof(ResponseCurvePreview),
            new FrameworkPropertyMetadata(
                Brushes.MediumPurple,
                FrameworkPropertyMetadataOptions.AffectsRender));

    public static readonly DependencyProperty GridBrushProperty =
        DependencyProperty.Register(
            nameof(GridBrush),
            typeof(Brush),
            typeof(ResponseCurvePreview),
            new FrameworkPropertyMetadata(
                Brushes.DimGray,
                FrameworkPropertyMetadataOptions.AffectsRender));

    public static readonly DependencyProperty DeadzoneBrushProperty =
        DependencyProperty.Register(
            nameof(DeadzoneBrush),
            typeof(Brush),
            typeof(ResponseCurvePreview),
            new FrameworkPropertyMetadata(
                Brushes.Transparent,
                FrameworkPropertyMetadataOptions.AffectsRender));

    public double ResponseCurve
    {
        get => (double)GetValue(ResponseCurveProperty);
        set => SetValue(ResponseCurveProperty, value);
    }

    public double Deadzone
    {
        get => (double)GetValue(DeadzoneProperty);
        set => SetValue(DeadzoneProperty, value);
    }

    public Brush CurveBrush
    {
        get => (Brush)GetValue(CurveBrushProperty);
        set => SetValue(CurveBrushProperty, value);
    }

    public Brush GridBrush
    {
        get => (Brush)GetValue(GridBrushProperty);
        set => SetValue(GridBrushProperty, value);
    }

    public Brush DeadzoneBrush
    {
        get => (Brush)GetValue(DeadzoneBrushProperty);
        set => SetValue(DeadzoneBrushProperty, value);
    }

    /// <summary>
    /// An unconstrained axis falls back to 260×150, and the control never asks for less than
    /// 180×120, even if less space is offered.
    /// </summary>
    protected override Size MeasureOverride(Size availableSize)
    {
        var width = double.IsInfinity(availableSize.Width) ? 260 : availableSize.Width;
        var height = double.IsInfinity(availableSize.Height) ? 150 : availableSize.Height;
        return new Size(Math.Max(180, width), Math.Max(120, height));
    }

    protected override void OnRender(DrawingContext drawingContext)
    {
        base.OnRender(drawingContext);
        // The margins take 30 pixels each way. This guard leaves the plot at least 10 pixels wide
        // and tall, so the Rect size never goes negative.
        if (ActualWidth < 40 || ActualHeight < 40) return;

        // The left and bottom margins are 18 and the top and right are 12. For example, a 260×150
        // control gives a plot at (18,12) that is 230×120.
        var plot = new Rect(18, 12, ActualWidth - 18 - 12, ActualHeight - 12 - 18);
        var gridPen = new Pen(GridBrush, 1);
        var guidePen = new Pen(GridBrush, 1)
        {
            DashStyle = DashStyles.Dash
        };
        var curvePen = new Pen(CurveBrush, 2.4)
        {
            StartLineCap = PenLineCap.Round,
            EndLineCap = PenLineCap.Round,
            LineJoin = PenLineJoin.Round
        };

        drawingContext.DrawRoundedRectangle(
            Brushes.Transparent,
            gridPen,
            plot,
            radiusX: 8,
            radiusY: 8);

        // Shades Deadzone of the plot width from the left edge, for example 0.15 of 230 is 34.5
        // pixels. The default brush is transparent, so the band is invisible unless a brush is
        // set.
        drawingContext.DrawRectangle(
            DeadzoneBrush,
            null,
            new Rect(
                plot.Left,
                plot.Top,
                plot.Width * Deadzone,
                plot.Height));

        // Indices 1 to 3 place lines at 25, 50 and 75 percent. y is measured up from the bottom
        // because screen y grows downward.
        for (var index = 1; index < 4; index++)
        {
            var ratio = index / 4d;
            var x = plot.Left + plot.Width * ratio;
            var y = plot.Bottom - plot.Height * ratio;
            drawingContext.DrawLine(gridPen, new Point(x, plot.Top), new Point(x, plot.Bottom));
            drawingContext.DrawLine(gridPen, new Point(plot.Left, y), new Point(plot.Right, y));
        }

        // The dashed diagonal marks a linear response for comparison.
        drawingContext.DrawLine(
            guidePen,
            new Point(plot.Left, plot.Bottom),
            new Point(plot.Right, plot.Top));

        var geometry = new StreamGeometry();
        using (var context = geometry.Open())
        {
            const int samples = 80;
            // Takes 81 points from input 0 to 1 inclusive, joined by straight segments. The first
            // point opens an unfilled, open figure.
            for (var sample = 0; sample <= samples; sample++)
            {
                var input = sample / (double)samples;
                // Inputs inside the deadzone give 0, and the rest are rescaled to 0–1. For
                // example, with Deadzone 0.15 an input of 0.575 becomes 0.5, and a curve of 1.5
                // gives an output of about 0.354.
                var effective = input <= Deadzone
                    ? 0
                    : (input - Deadzone) / (1 - Deadzone);
                var output = Math.Pow(effective, ResponseCurve);
                var point = new Point(
                    plot.Left + plot.Width * input,
                    plot.Bottom - plot.Height * output);

                if (sample == 0)
                    context.BeginFigure(point, isFilled: false, isClosed: false);
                else
                    context.LineTo(
                        point,
                        isStroked: true,
                        isSmoothJoin: false);
            }
        }

        geometry.Freeze();
        drawingContext.DrawGeometry(null, curvePen, geometry);
        // The dot marks the top-right corner, where input 1 always gives output 1 because
        // effective is 1 and 1 raised to any power is 1.
        drawingContext.DrawEllipse(
            CurveBrush,
            null,
            new Point(plot.Right, plot.Top),
            3.5,
            3.5);
    }

    private static object CoerceResponseCurve(DependencyObject _, object value)
    {
        return Math.Clamp((double)value, 0.25, 3);
    }

    private static object CoerceDeadzone(DependencyObject _, object value)
    {
        return Math.Clamp((double)value, 0, 0.95);
    }
}
