/*
 * Draws a horizontal meter whose filled length is proportional to `Fraction`. `Render` clips to a
 * rounded rectangle over the whole control and paints the track. It then narrows the clip to the
 * filled width and paints a fixed banded gradient across the full bounds, so the colour bands stay
 * in place and only the visible portion grows.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;

namespace SolnoNix.Encoder.Desktop.Controls;

/// <summary>
/// Horizontal level meter: rounded track + gradient fill clipped to the
/// level — green through ~55 %, amber to ~70 %, red above.
/// </summary>
public sealed class LevelMeter : Control
{
    /// <summary>
    /// Registered without a default, so it starts at 0 and the meter draws empty until a level is
    /// bound.
    /// </summary>
    public static readonly StyledProperty<double> FractionProperty =
        AvaloniaProperty.Register<LevelMeter, double>(nameof(Fraction));

    /// <summary>Level, 0…1.</summary>
    public double Fraction
    {
        get => GetValue(FractionProperty);
        set => SetValue(FractionProperty, value);
    }

    static LevelMeter()
    {
        // Invalidates the visual when `Fraction` changes; without this, new levels would not
        // repaint.
        AffectsRender<LevelMeter>(FractionProperty);
    }

    private static readonly IBrush Track = new SolidColorBrush(Color.Parse("#1A1A1A"));

    /// <summary>
    /// Paired stops at the same offset give hard edges instead of blends: green 0–0.55, amber
    /// 0.55–0.70, red 0.70–1.
    /// </summary>
    private static readonly IBrush Bands = new LinearGradientBrush
    {
        StartPoint = new RelativePoint(0, 0, RelativeUnit.Relative),
        EndPoint = new RelativePoint(1, 0, RelativeUnit.Relative),
        GradientStops =
        {
            new GradientStop(Color.Parse("#4FB477"), 0.00),
            new GradientStop(Color.Parse("#4FB477"), 0.55),
            new GradientStop(Color.Parse("#FFB80C"), 0.55),
            new GradientStop(Color.Parse("#FFB80C"), 0.70),
            new GradientStop(Color.Parse("#E5484D"), 0.70),
            new GradientStop(Color.Parse("#E5484D"), 1.00),
        },
    };

    public override void Render(DrawingContext context)
    {
        var bounds = new Rect(Bounds.Size);
        // Half the height makes both ends fully round.
        var radius = bounds.Height / 2;
        using (context.PushClip(new RoundedRect(bounds, radius)))
        {
            context.FillRectangle(Track, bounds);
            // Out-of-range levels are clamped, so 1.5 fills completely and -0.2 draws only the
            // track. For example, a width of 200 at 0.6 fills 120: green to 110, then amber to
            // 120.
            var width = bounds.Width * Math.Clamp(Fraction, 0, 1);
            if (width <= 0) return;
            // The gradient is painted over the full bounds and clipped, not drawn into a narrower
            // rectangle, so the bands do not squeeze toward the left at low levels.
            using (context.PushClip(new Rect(0, 0, width, bounds.Height)))
                context.FillRectangle(Bands, bounds);
        }
    }
}
