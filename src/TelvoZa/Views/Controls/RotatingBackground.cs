/*
 * Fills its area with embedded screenshots and cross-fades between them: each image is held for 18
 * seconds, then the next fades in over 1.5 seconds on an image layered above the current one. When
 * the fade finishes, CompleteFade moves the new image to the bottom layer and resets the top one,
 * and UpdateRotation restarts the hold. UpdateRotation runs again on load, visibility, window
 * state and system animation setting changes, and whenever CanRotate is false it stops the timer
 * and jumps any running fade to its end.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace TelvoZa.Views.Controls;

public sealed class RotatingBackground : Grid
{
    /// <summary>
    /// Each bitmap is decoded on first use and then shared by every instance.
    /// </summary>
    private static readonly Lazy<BitmapSource>[] Screenshots = Array.ConvertAll(
        new[]
        {
            "patcher 1.png", "patcher 2.png", "patcher 3.png", "patcher 4.png",
            "patcher 5.png", "patcher 6.png", "patcher 7.png", "patcher 8.png",
            "patcher 10.png", "patcher 11.png", "patcher 12.png", "patcher 13.png",
            "patcher 14.png", "patcher 15.png", "patcher 16.png"
        },
        static name => new Lazy<BitmapSource>(() => LoadScreenshot(name)));

    private readonly Image _currentImage;
    private readonly Image _incomingImage;
    private readonly DispatcherTimer _holdTimer;
    private Window? _window;
    private int _currentIndex;
    /// <summary>
    /// -1 means no fade is running; otherwise it holds the index of the image fading in.
    /// </summary>
    private int _incomingIndex = -1;

    public RotatingBackground()
    {
        // The control never takes mouse input, and clipping crops the parts of UniformToFill
        // images that overflow the grid.
        IsHitTestVisible = false;
        ClipToBounds = true;
        Background = Brushes.Black;

        _currentImage = CreateImage();
        _currentImage.Source = Screenshots[0].Value;
        Children.Add(_currentImage);

        _incomingImage = CreateImage();
        _incomingImage.Opacity = 0;
        Children.Add(_incomingImage);

        _holdTimer = new DispatcherTimer(DispatcherPriority.Background, Dispatcher)
        {
            Interval = TimeSpan.FromSeconds(18)
        };
        _holdTimer.Tick += OnHoldFinished;

        Loaded += OnLoaded;
        Unloaded += OnUnloaded;
        IsVisibleChanged += (_, _) => UpdateRotation();
    }

    private static Image CreateImage()
    {
        Image image = new()
        {
            Stretch = Stretch.UniformToFill
        };

        RenderOptions.SetBitmapScalingMode(image, BitmapScalingMode.HighQuality);
        return image;
    }

    private static BitmapSource LoadScreenshot(string name)
    {
        BitmapImage image = new();
        image.BeginInit();
        image.UriSource = new Uri($"pack://application:,,,/ZaldaTo;component/Resources/Images/{name}");
        // OnLoad reads the whole image during EndInit, and setting only DecodePixelWidth keeps the
        // aspect ratio while limiting the decoded width to 1600; freezing lets the static cache
        // hand the same bitmap to any instance.
        image.CacheOption = BitmapCacheOption.OnLoad;
        image.DecodePixelWidth = 1600;
        image.EndInit();
        image.Freeze();

        return image;
    }

    /// <summary>
    /// With no window found, _window is null and the comparison is true, so a missing window does
    /// not block rotation.
    /// </summary>
    private bool CanRotate =>
        IsLoaded &&
        IsVisible &&
        SystemParameters.ClientAreaAnimation &&
        _window?.WindowState != WindowState.Minimized;

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        _window = Window.GetWindow(this);
        if (_window != null)
        {
            _window.StateChanged += OnWindowStateChanged;
        }

        // StaticPropertyChanged is a static event, so this subscription keeps the instance
        // reachable until OnUnloaded removes it.
        SystemParameters.StaticPropertyChanged += OnSystemPropertyChanged;
        UpdateRotation();
    }

    private void OnUnloaded(object sender, RoutedEventArgs e)
    {
        _holdTimer.Stop();
        CompleteFade();

        if (_window != null)
        {
            _window.StateChanged -= OnWindowStateChanged;
        }

        _window = null;
        SystemParameters.StaticPropertyChanged -= OnSystemPropertyChanged;
    }

    private void OnWindowStateChanged(object? sender, EventArgs e)
    {
        UpdateRotation();
    }

    private void OnSystemPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName != nameof(SystemParameters.ClientAreaAnimation))
        {
            return;
        }

        // The event may be raised on another thread, so the update is posted to this control's
        // dispatcher.
        if (Dispatcher.CheckAccess())
        {
            UpdateRotation();
        }
        else
        {
            Dispatcher.BeginInvoke(UpdateRotation, DispatcherPriority.Background);
        }
    }

    private void UpdateRotation()
    {
        if (!CanRotate)
        {
            _holdTimer.Stop();
            CompleteFade();
            return;
        }

        // While a fade runs the timer stays off, and the fade's Completed handler calls back here
        // to start the next hold.
        if (_incomingIndex < 0 && !_holdTimer.IsEnabled)
        {
            _holdTimer.Start();
        }
    }

    private void OnHoldFinished(object? sender, EventArgs e)
    {
        _holdTimer.Stop();
        if (!CanRotate)
        {
            return;
        }

        // Wraps around, e.g. the last of 15 entries (index 14) gives (14 + 1) % 15 = 0.
        _incomingIndex = (_currentIndex + 1) % Screenshots.Length;
        _incomingImage.Source = Screenshots[_incomingIndex].Value;

        DoubleAnimation fade = CreateFade(0, 1, seconds: 1.5);
        fade.Completed += (_, _) =>
        {
            CompleteFade();
            UpdateRotation();
        };
        _incomingImage.BeginAnimation(UIElement.OpacityProperty, fade);
    }

    private static DoubleAnimation CreateFade(double from, double to, double seconds)
    {
        // HoldEnd keeps the top image fully opaque until CompleteFade swaps it in, and the 30
        // frames per second cap limits rendering work for a slow fade.
        DoubleAnimation fade = new(from, to, TimeSpan.FromSeconds(seconds))
        {
            EasingFunction = new SineEase { EasingMode = EasingMode.EaseInOut },
            FillBehavior = FillBehavior.HoldEnd
        };
        Timeline.SetDesiredFrameRate(fade, 30);
        return fade;
    }

    private void CompleteFade()
    {
        if (_incomingIndex >= 0)
        {
            _currentIndex = _incomingIndex;
            _currentImage.Source = Screenshots[_currentIndex].Value;
            _incomingIndex = -1;
        }

        // The animation must be removed first, because with HoldEnd still applied the held value
        // of 1 would override the local Opacity of 0.
        _incomingImage.BeginAnimation(UIElement.OpacityProperty, null);
        _incomingImage.Opacity = 0;
        _incomingImage.Source = null;
    }
}
