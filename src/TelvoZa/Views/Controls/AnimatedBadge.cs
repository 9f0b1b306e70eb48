using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace TelvoZa.Views.Controls;

/// <summary>
/// The signed-in logo: centred at the top of its anchor grid at full size, or shrunk into the
/// top-left corner while compact, moving between the two.
/// </summary>
public sealed class AnimatedBadge : Viewbox
{
    private const double CompactScale = 0.5;
    private const double Inset = 16;

    public static readonly DependencyProperty IsCompactProperty =
        DependencyProperty.Register(nameof(IsCompact), typeof(bool), typeof(AnimatedBadge),
            new PropertyMetadata(false, (owner, _) => ((AnimatedBadge)owner).UpdatePlacement(animate: true)));

    private readonly ScaleTransform _scale = new();
    private readonly TranslateTransform _offset = new();
    private Grid? _anchor;

    public bool IsCompact
    {
        get => (bool)GetValue(IsCompactProperty);
        set => SetValue(IsCompactProperty, value);
    }

    public AnimatedBadge()
    {
        Width = 360;
        Height = 110;
        HorizontalAlignment = HorizontalAlignment.Left;
        VerticalAlignment = VerticalAlignment.Top;
        IsHitTestVisible = false;
        Child = new TextBlock
        {
            Text = "CALNOFEN",
            FontSize = 64,
            FontWeight = FontWeights.Bold,
            Foreground = new SolidColorBrush(Color.FromRgb(0xF2, 0xB1, 0x3C))
        };
        RenderTransform = new TransformGroup { Children = { _scale, _offset } };
    }

    /// <summary>
    /// The grid the badge places itself in; the full-size badge stays centred as it resizes.
    /// </summary>
    public void SetAnchor(Grid anchor)
    {
        if (_anchor is not null) _anchor.SizeChanged -= OnAnchorSizeChanged;
        _anchor = anchor;
        _anchor.SizeChanged += OnAnchorSizeChanged;
        UpdatePlacement(animate: false);
    }

    private void OnAnchorSizeChanged(object sender, SizeChangedEventArgs e) => UpdatePlacement(animate: false);

    private void UpdatePlacement(bool animate)
    {
        double scale = IsCompact ? CompactScale : 1;
        double x = IsCompact ? Inset : Math.Max(Inset, ((_anchor?.ActualWidth ?? Width) - Width) / 2);
        double y = IsCompact ? Inset / 2 : Inset * 2;
        var duration = animate && SystemParameters.ClientAreaAnimation ? TimeSpan.FromMilliseconds(300) : TimeSpan.Zero;
        Animate(_scale, ScaleTransform.ScaleXProperty, scale, duration);
        Animate(_scale, ScaleTransform.ScaleYProperty, scale, duration);
        Animate(_offset, TranslateTransform.XProperty, x, duration);
        Animate(_offset, TranslateTransform.YProperty, y, duration);
    }

    private static void Animate(Animatable target, DependencyProperty property, double to, TimeSpan duration)
    {
        // The end value is set as the base value, so removing the animation leaves the badge where
        // it arrived.
        target.BeginAnimation(property, null);
        double from = (double)target.GetValue(property);
        target.SetValue(property, to);
        if (duration > TimeSpan.Zero)
            target.BeginAnimation(property, new DoubleAnimation(from, to, duration)
            {
                EasingFunction = new CubicEase { EasingMode = EasingMode.EaseInOut },
                FillBehavior = FillBehavior.Stop
            });
    }
}
