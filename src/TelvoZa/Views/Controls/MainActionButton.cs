/*
 * Animates a templated button's hover glow, press lift and status pulse, and shrinks its caption
 * font for multi-word content. UpdateMotion is the hub that visibility, enablement, window-state,
 * system-setting and AnimationsEnabled changes run through: it stops motion when animation is not
 * allowed, refreshes the interaction look and retries a pending pulse. Version counters let a
 * finished animation clear itself only if it is still the latest.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;

namespace TelvoZa.Views.Controls;

public sealed class MainActionButton : Button
{
    /// <summary>
    /// Read-only, so only this class sets the caption size, which it derives from FontSize and
    /// Content.
    /// </summary>
    private static readonly DependencyPropertyKey CaptionFontSizePropertyKey =
        DependencyProperty.RegisterReadOnly(nameof(CaptionFontSize), typeof(double),
            typeof(MainActionButton), new PropertyMetadata(20.0));

    public static readonly DependencyProperty CaptionFontSizeProperty =
        CaptionFontSizePropertyKey.DependencyProperty;

    public static readonly DependencyProperty AnimationsEnabledProperty =
        DependencyProperty.Register(nameof(AnimationsEnabled), typeof(bool),
            typeof(MainActionButton), new PropertyMetadata(true,
                (owner, _) => ((MainActionButton)owner).UpdateMotion()));

    private Border? _hover;
    private Border? _pulse;
    private TranslateTransform? _lift;
    private Window? _window;
    /// <summary>
    /// The one pulse queued on the dispatcher; further requests wait until it has run.
    /// </summary>
    private DispatcherOperation? _queuedPulse;
    private string? _status;
    /// <summary>
    /// Kept until a pulse actually starts, so a status change made while the button is hidden,
    /// disabled or minimized can still pulse when a later UpdateMotion allows it.
    /// </summary>
    private bool _pulsePending;
    private bool _pointerInside;
    /// <summary>
    /// Both counters are bumped for each new animation and by StopMotion; completion handlers
    /// compare their captured value, so a stale animation never clears a newer one.
    /// </summary>
    private int _interactionVersion;
    private int _pulseVersion;

    public double CaptionFontSize => (double)GetValue(CaptionFontSizeProperty);

    public bool AnimationsEnabled
    {
        get => (bool)GetValue(AnimationsEnabledProperty);
        set => SetValue(AnimationsEnabledProperty, value);
    }

    public MainActionButton()
    {
        UpdateCaptionSize();
        Loaded += OnLoaded;
        Unloaded += OnUnloaded;
        IsVisibleChanged += (_, _) => UpdateMotion();
        IsEnabledChanged += (_, _) => UpdateMotion();
        IsKeyboardFocusWithinChanged += (_, _) => UpdateInteraction();
    }

    public override void OnApplyTemplate()
    {
        // Resets the old template's parts before their references are replaced.
        StopMotion();
        base.OnApplyTemplate();
        _hover = GetTemplateChild("PART_HoverGlow") as Border;
        _pulse = GetTemplateChild("PART_StatusPulse") as Border;
        var visual = GetTemplateChild("PART_ButtonVisual") as FrameworkElement;
        // The new transform replaces the visual's RenderTransform; without that part _lift stays
        // null and UpdateInteraction does nothing.
        _lift = visual is null ? null : new TranslateTransform();
        if (visual is not null) visual.RenderTransform = _lift;
        UpdateMotion();
    }

    public void NotifyStatusChanged(string status)
    {
        if (_status == status) return;

        _status = status;
        // A status change made while animations are off never pulses, even after they are turned
        // back on.
        _pulsePending = AnimationsEnabled && SystemParameters.ClientAreaAnimation;
        QueuePulse();
    }

    /// <summary>
    /// A null _window does not block animation; only a minimized window does.
    /// </summary>
    private bool CanAnimate => IsLoaded
        && IsVisible
        && AnimationsEnabled
        && SystemParameters.ClientAreaAnimation
        && _window is not { WindowState: WindowState.Minimized };

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        _window = Window.GetWindow(this);
        if (_window is not null) _window.StateChanged += OnWindowStateChanged;
        // This is a static event, so OnUnloaded must remove the handler or the button stays
        // referenced.
        SystemParameters.StaticPropertyChanged += OnSystemPropertyChanged;
        UpdateMotion();
    }

    private void OnUnloaded(object sender, RoutedEventArgs e)
    {
        if (_window is not null) _window.StateChanged -= OnWindowStateChanged;
        _window = null;
        SystemParameters.StaticPropertyChanged -= OnSystemPropertyChanged;
        StopMotion();
        _pulsePending = false;
        _pointerInside = false;
    }

    private void OnWindowStateChanged(object? sender, EventArgs e) => UpdateMotion();

    private void OnSystemPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(SystemParameters.ClientAreaAnimation)) UpdateMotion();
    }

    protected override void OnMouseEnter(MouseEventArgs e)
    {
        base.OnMouseEnter(e);
        _pointerInside = true;
        UpdateInteraction();
    }

    protected override void OnMouseLeave(MouseEventArgs e)
    {
        base.OnMouseLeave(e);
        _pointerInside = false;
        UpdateInteraction();
    }

    protected override void OnPropertyChanged(DependencyPropertyChangedEventArgs e)
    {
        base.OnPropertyChanged(e);
        if (e.Property == IsPressedProperty) UpdateInteraction();
        if (e.Property == FontSizeProperty) UpdateCaptionSize();
    }

    protected override void OnContentChanged(object oldContent, object? newContent)
    {
        base.OnContentChanged(oldContent, newContent);
        UpdateCaptionSize();
    }

    private void UpdateCaptionSize()
    {
        // Reduce font size for multi-word captions (two-line text) to fit the button.
        var parts = (Content?.ToString() ?? "").Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
        // With FontSize 20, "Start now" splits into two parts and gets 16, while "Start" or null
        // content keeps 20.
        SetValue(CaptionFontSizePropertyKey, FontSize * (parts.Length > 1 ? 0.8 : 1.0));
    }

    private void UpdateMotion()
    {
        // StopMotion zeroes glow, pulse and lift; UpdateInteraction then sets the hover targets
        // without animating.
        if (!CanAnimate || !IsEnabled) StopMotion();

        if (!AnimationsEnabled || !SystemParameters.ClientAreaAnimation) _pulsePending = false;
        UpdateInteraction();
        QueuePulse();
    }

    private void UpdateInteraction()
    {
        if (_hover is null || _lift is null) return;

        var visible = IsVisible && IsEnabled && (_pointerInside || IsKeyboardFocusWithin);
        // Pressed gives glow 0.45 and a 1 pixel push down, hovered or focused gives 0.85 and a 2
        // pixel lift, and otherwise both go to 0.
        var opacity = visible ? IsPressed ? 0.45 : 0.85 : 0.0;
        var lift = visible ? IsPressed ? 1.0 : -2.0 : 0.0;
        var version = ++_interactionVersion;
        // Start points are read before the animations are cleared, so a new transition continues
        // from the old one's current value.
        var from = _hover.Opacity;
        var fromLift = _lift.Y;
        _hover.BeginAnimation(OpacityProperty, null);
        _lift.BeginAnimation(TranslateTransform.YProperty, null);
        // The base values hold the target, which remains once the Stop fill behavior ends the
        // animation.
        _hover.Opacity = opacity;
        _lift.Y = lift;

        if (!CanAnimate)
        {
            // Keep the state target, but ensure no offset value remains.
            _lift.Y = 0;
            return;
        }

        if (Math.Abs(from - opacity) < 0.001 && Math.Abs(fromLift - lift) < 0.001) return;

        var opacityAnimation = Transition(from, opacity);
        opacityAnimation.Completed += (_, _) =>
        {
            if (version != _interactionVersion) return;
            // Leave the button on the untouched template base after interaction ends.
            _hover.BeginAnimation(OpacityProperty, null);
            _lift.BeginAnimation(TranslateTransform.YProperty, null);
        };
        _hover.BeginAnimation(OpacityProperty, opacityAnimation);
        _lift.BeginAnimation(TranslateTransform.YProperty, Transition(fromLift, lift));
    }

    private static DoubleAnimation Transition(double from, double to) => new(from, to,
        TimeSpan.FromMilliseconds(150))
    {
        EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut },
        FillBehavior = FillBehavior.Stop
    };

    private void QueuePulse()
    {
        // When the button cannot pulse now, the pending flag survives for a later call.
        if (!_pulsePending || _queuedPulse is not null || !CanAnimate || !IsEnabled || _pulse is null) return;

        _queuedPulse = Dispatcher.InvokeAsync(() =>
        {
            // Rechecked because state may have changed before this Render-priority callback ran.
            _queuedPulse = null;
            if (!_pulsePending || !CanAnimate || !IsEnabled || _pulse is null) return;

            _pulsePending = false;
            var version = ++_pulseVersion;
            var from = _pulse.Opacity;
            _pulse.BeginAnimation(OpacityProperty, null);
            _pulse.Opacity = 0;
            // Starting from the current opacity, the pulse peaks at 0.9 at 180 ms and at 0.65 at
            // 780 ms, and ends at 0 at 1250 ms.
            var animation = new DoubleAnimationUsingKeyFrames { FillBehavior = FillBehavior.Stop };
            // Two bounded pulses make it readable without keeping the button busy afterwards.
            foreach (var frame in new[]
            {
                (0, from), (180, 0.9), (560, 0), (780, 0.65), (1250, 0)
            })
            {
                animation.KeyFrames.Add(new EasingDoubleKeyFrame(frame.Item2,
                    KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(frame.Item1)),
                    new CubicEase { EasingMode = EasingMode.EaseInOut }));
            }
            animation.Completed += (_, _) =>
            {
                // An older pulse finishing must not cut short a newer one.
                if (version == _pulseVersion) _pulse.BeginAnimation(OpacityProperty, null);
            };
            _pulse.BeginAnimation(OpacityProperty, animation);
        }, DispatcherPriority.Render);
    }

    private void StopMotion()
    {
        // The counter bumps below also turn every pending Completed handler into a no-op.
        _queuedPulse?.Abort();
        _queuedPulse = null;
        _interactionVersion++;
        _pulseVersion++;
        if (_hover is not null)
        {
            _hover.BeginAnimation(OpacityProperty, null);
            _hover.Opacity = 0;
        }

        if (_pulse is not null)
        {
            _pulse.BeginAnimation(OpacityProperty, null);
            _pulse.Opacity = 0;
        }

        if (_lift is not null)
        {
            _lift.BeginAnimation(TranslateTransform.YProperty, null);
            _lift.Y = 0;
        }
    }
}
