using System.Collections.Generic;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using Windows.Foundation;

namespace Zenvorix.Controls;

/// <summary>
/// Minimal recent-history sparkline: line + area under the curve, always
/// anchored to the right. Values are 0-100 percentages. Pure read-only display,
/// the values themselves are supplied by the caller.
/// </summary>
public sealed class Sparkline : Grid
{
    /// <summary>
    /// Changing Values redraws; replacing the list is needed, since mutating the same list raises
    /// no change.
    /// </summary>
    public static readonly DependencyProperty ValuesProperty =
        DependencyProperty.Register(
            nameof(Values),
            typeof(IReadOnlyList<double>),
            typeof(Sparkline),
            new PropertyMetadata(null, (d, _) => ((Sparkline)d).Redraw()));

    public static readonly DependencyProperty StrokeProperty =
        DependencyProperty.Register(
            nameof(Stroke),
            typeof(Brush),
            typeof(Sparkline),
            new PropertyMetadata(null, (d, _) => ((Sparkline)d).ApplyBrush()));

    private readonly Polyline _line;
    private readonly Polygon _area;

    /// <summary>
    /// Number of sample slots across the width: the values are anchored at the
    /// right, the left stays empty until enough history accumulates.
    /// </summary>
    public int Capacity { get; set; }

    public IReadOnlyList<double>? Values
    {
        get => (IReadOnlyList<double>?)GetValue(ValuesProperty);
        set => SetValue(ValuesProperty, value);
    }

    public Brush? Stroke
    {
        get => (Brush?)GetValue(StrokeProperty);
        set => SetValue(StrokeProperty, value);
    }

    public Sparkline()
    {
        _area = new Polygon();
        _line = new Polyline();
        Children.Add(_area);
        Children.Add(_line);
        SizeChanged += OnSizeChanged;
    }

    private void OnSizeChanged(object sender, SizeChangedEventArgs e) => Redraw();

    private void ApplyBrush()
    {
        _line.Stroke = Stroke;
        // The fill comes from the same brush.
        _area.Fill = Stroke;
    }

    private void Redraw()
    {
        var values = Values;
        var width = ActualWidth;
        var height = ActualHeight;
        // Fresh collections each time; the shapes get new instances instead of edited ones.
        var line = new PointCollection();
        var area = new PointCollection();

        // With fewer than 2 samples, there is no line to draw: empty display.
        if (values is null || values.Count < 2 || width <= 0 || height <= 0)
        {
            _line.Points = line;
            _area.Points = area;
            return;
        }

        // Example: width 100, Capacity 11 gives step 10. Capacity 0 or 1 is treated as one step of
        // the full width.
        var step = width / System.Math.Max(1, Capacity - 1);
        // With more values than Capacity, startX goes negative and the oldest points fall off the
        // left.
        var startX = width - (step * (values.Count - 1));

        // Area: anchored at the bottom, closed around the left and right.
        area.Add(new Point(startX, height));

        for (var i = 0; i < values.Count; i++)
        {
            // Clamped so out-of-range values stay inside the control.
            var pct = System.Math.Clamp(values[i], 0, 100);
            // Y grows downward, so 100 % is the top (0) and 0 % the bottom.
            var point = new Point(startX + (i * step), height - (pct / 100.0 * height));
            line.Add(point);
            area.Add(point);
        }

        area.Add(new Point(width, height));

        _line.Points = line;
        _area.Points = area;
    }
}
