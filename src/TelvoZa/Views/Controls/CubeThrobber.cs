/*
 * Shows a small animated cube as a busy indicator. A dispatcher timer cycles 64 frames cut from
 * one sprite sheet while a sine-eased translate bounces the image, and a single static frame is
 * shown whenever motion stops. Playback runs only while the control is loaded and visible, its
 * window is not minimized, AnimationsEnabled is true and the system client-area animation setting
 * is on; each of these has a handler that re-checks them. Once SetActive has been called, the
 * control also drives its own Visibility and Opacity, fading in or out and collapsing when
 * inactive; before that first call only playback is managed.
 */
using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace TelvoZa.Views.Controls
{
    /// <summary>Animated cube busy indicator that fades in and out and falls back to a static frame when motion is off.</summary>
    public sealed class CubeThrobber : Viewbox
    {
        /// <summary>
        /// Defaults to true; changing it re-runs UpdatePresence, so playback and any fade follow
        /// the new value at once.
        /// </summary>
        public static readonly DependencyProperty AnimationsEnabledProperty =
            DependencyProperty.Register(nameof(AnimationsEnabled), typeof(bool), typeof(CubeThrobber),
                new PropertyMetadata(true, (owner, _) => ((CubeThrobber)owner).UpdatePresence()));

        /// <summary>Whether the user allows continuous UI animation. The OS reduced-motion setting is also respected.</summary>
        public bool AnimationsEnabled
        {
            get => (bool)GetValue(AnimationsEnabledProperty);
            set => SetValue(AnimationsEnabledProperty, value);
        }

        /// <summary>
        /// Shared by every instance and built once, on first access.
        /// </summary>
        private static readonly Lazy<BitmapSource[]> Frames = new(LoadFrames);
        private static readonly Lazy<BitmapSource> StaticFrame = new(() => Load("cube-static.png"));

        private readonly Image _image;
        private readonly DispatcherTimer _timer;
        private readonly Stopwatch _clock = new();
        private readonly TranslateTransform _bounce = new();
        private Window? _window;
        /// <summary>
        /// Starts true, so IsActive reports true before any SetActive call.
        /// </summary>
        private bool _active = true;
        /// <summary>
        /// Stays false until the first SetActive; while false, fades and visibility are left to the
        /// host and only playback is managed.
        /// </summary>
        private bool _presenceManaged;
        /// <summary>
        /// Set while the control changes its own Visibility, so the IsVisibleChanged handler
        /// ignores those changes.
        /// </summary>
        private bool _changingVisibility;
        /// <summary>
        /// Bumped by every fade start or stop; a fade's Completed handler acts only if the number
        /// it captured is still current, so a superseded fade cannot finish the newer state.
        /// </summary>
        private int _fadeVersion;

        /// <summary>True while the frame timer is running.</summary>
        public bool IsAnimating => _timer.IsEnabled;

        /// <summary>True while the throbber is meant to be shown, whatever the animation flags say at this moment.</summary>
        public bool IsActive => _active;

        public CubeThrobber()
        {
            // The 144-unit surface below is scaled by the Viewbox down to 38 px, a factor of about
            // 0.264.
            Width = Height = 38;
            IsHitTestVisible = false;
            UseLayoutRounding = true;
            SnapsToDevicePixels = true;

            RenderOptions.SetBitmapScalingMode(this, BitmapScalingMode.HighQuality);

            var surface = new Grid { Width = 144, Height = 144 };
            _image = new Image
            {
                Width = 96,
                Height = 108,
                Source = StaticFrame.Value,
                Stretch = Stretch.Uniform,
                RenderTransform = _bounce,
                SnapsToDevicePixels = false,
            };
            surface.Children.Add(_image);
            Child = surface;
            // Forces the sprite sheet to load and be cut now, rather than on the first timer tick.
            _ = Frames.Value;

            // 16 frames per second: a tick every 62.5 ms at Background priority, below input and
            // rendering.
            _timer = new DispatcherTimer(DispatcherPriority.Background, Dispatcher) { Interval = TimeSpan.FromMilliseconds(1000.0 / 16) };
            // The frame comes from elapsed playback time rather than a tick count, so skipped
            // ticks do not slow the loop; 64 frames at 16 fps repeat every 4 s, e.g. 4100 ms gives
            // 65.6 % 64 = 1.6, which is frame 1.
            _timer.Tick += (_, _) => _image.Source = Frames.Value[(int)(_clock.Elapsed.TotalMilliseconds / (1000.0 / 16) % 64)];

            Loaded += OnLoaded;
            Unloaded += OnUnloaded;
            IsVisibleChanged += (_, _) =>
            {
                if (_changingVisibility) return;
                if (IsVisible) UpdatePresence();
                else
                {
                    // Becoming hidden drops any fade to opacity 0 and stops playback; on becoming
                    // visible again, UpdatePresence fades in from 0.
                    StopFade();
                    StopAnimation();
                }
            };
        }

        /// <summary>Changes presence as one state transaction and owns the visibility transition.</summary>
        public void SetActive(bool active, bool animate = true)
        {
            // A repeat of the current state is skipped only when animated; animate false always
            // re-runs, so it can cut a running fade short and settle immediately.
            if (_presenceManaged && _active == active && animate) return;
            _presenceManaged = true;
            _active = active;
            UpdatePresence(animate);
        }

        private void SetVisibility(Visibility visibility)
        {
            _changingVisibility = true;
            try
            {
                // SetCurrentValue changes the effective value without removing a binding the host
                // may have set on Visibility.
                SetCurrentValue(FrameworkElement.VisibilityProperty, visibility);
            }
            finally
            {
                _changingVisibility = false;
            }
        }

        private void StopFade()
        {
            if (!_presenceManaged) return;
            _fadeVersion++;
            BeginAnimation(OpacityProperty, null);
            SetValue(OpacityProperty, 0d);
            if (!_active) SetVisibility(Visibility.Collapsed);
        }

        private void FinishPresence()
        {
            _fadeVersion++;
            BeginAnimation(OpacityProperty, null);
            SetVisibility(_active ? Visibility.Visible : Visibility.Collapsed);
            // Opacity ends at 1 only when the cube is active and can actually be seen; otherwise
            // it stays 0, so a later fade-in starts from nothing.
            SetValue(OpacityProperty, _active && IsLoaded && IsVisible && _window?.WindowState != WindowState.Minimized ? 1d : 0d);
            UpdateAnimation();
        }

        private void UpdatePresence(bool animate = true)
        {
            if (!_presenceManaged)
            {
                UpdateAnimation();
                return;
            }

            // Read before the running fade is cleared, so it holds the mid-fade value and the next
            // fade continues from where the previous one was.
            var from = Opacity;
            var version = ++_fadeVersion;
            BeginAnimation(OpacityProperty, null);
            // Becoming active shows the control before fading in; becoming inactive keeps it
            // visible until FinishPresence collapses it after the fade.
            if (_active) SetVisibility(Visibility.Visible);
            // When the control cannot be seen or motion is off, the change is applied at once
            // without a fade.
            if (!animate || !IsLoaded || !IsVisible || !AnimationsEnabled || !SystemParameters.ClientAreaAnimation || _window?.WindowState == WindowState.Minimized)
            {
                FinishPresence();
                return;
            }

            var to = _active ? 1d : 0d;
            var delta = Math.Abs(to - from);
            if (delta < 0.001)
            {
                FinishPresence();
                return;
            }

            SetValue(OpacityProperty, from);
            // Duration scales with the distance left: a full fade takes 180 ms, while fading in
            // from 0.4 takes 0.6 × 180 = 108 ms.
            var animation = new DoubleAnimation(from, to, TimeSpan.FromMilliseconds(180 * delta)) { EasingFunction = new SineEase { EasingMode = EasingMode.EaseInOut } };
            animation.Completed += (_, _) =>
            {
                if (version == _fadeVersion) FinishPresence();
            };
            BeginAnimation(OpacityProperty, animation, HandoffBehavior.SnapshotAndReplace);
            UpdateAnimation();
        }

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            // The window and the static SystemParameters event are hooked only while loaded; a
            // static event keeps a reference to this control until the handler is removed in
            // OnUnloaded.
            _window = Window.GetWindow(this);
            if (_window is not null) _window.StateChanged += OnWindowStateChanged;
            SystemParameters.StaticPropertyChanged += OnSystemPropertyChanged;
            UpdatePresence(animate: true);
        }

        private void OnUnloaded(object sender, RoutedEventArgs e)
        {
            if (_window is not null) _window.StateChanged -= OnWindowStateChanged;
            _window = null;
            SystemParameters.StaticPropertyChanged -= OnSystemPropertyChanged;
            StopFade();
            StopAnimation();
        }

        private void OnWindowStateChanged(object? sender, EventArgs e) => UpdatePresence();

        private void OnSystemPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (e.PropertyName != nameof(SystemParameters.ClientAreaAnimation)) return;
            // The notification may arrive off the UI thread, so the update is marshalled to the
            // control's dispatcher when needed.
            if (Dispatcher.CheckAccess()) UpdatePresence(animate: true);
            else Dispatcher.BeginInvoke(() => UpdatePresence(animate: true));
        }

        // Run the frame timer and bounce only while the throbber is actually on screen and motion is permitted.
        private void UpdateAnimation()
        {
            if (!IsLoaded || !IsVisible || !AnimationsEnabled || !SystemParameters.ClientAreaAnimation || _window?.WindowState == WindowState.Minimized)
            {
                StopAnimation();
                return;
            }

            // Stopwatch.Start resumes without resetting, so playback continues from the frame it
            // paused on.
            _clock.Start();
            // The bounce is started only when the timer was stopped, so repeated calls do not
            // restart it mid-cycle.
            if (!_timer.IsEnabled)
            {
                var frameHeight = ActualHeight > 0 ? ActualHeight : Height;
                // The offset is in the 144-unit surface, and the Viewbox scales by
                // frameHeight/144, so the bounce is 360/144 = 2.5 device-independent pixels upward
                // at any size; at 38 px the value is about -9.47 units, rising for 1 s and falling
                // back for 1 s.
                _bounce.BeginAnimation(TranslateTransform.YProperty, new DoubleAnimation
                {
                    From = 0,
                    To = -360 / frameHeight,
                    Duration = TimeSpan.FromSeconds(1),
                    AutoReverse = true,
                    RepeatBehavior = RepeatBehavior.Forever,
                    EasingFunction = new SineEase { EasingMode = EasingMode.EaseInOut },
                });
            }
            _timer.Start();
        }

        private void StopAnimation()
        {
            _timer.Stop();
            _clock.Stop();
            // Removing the animation first lets the base Y of 0 take effect.
            _bounce.BeginAnimation(TranslateTransform.YProperty, null);
            _bounce.Y = 0;
            _image.Source = StaticFrame.Value;
        }

        private static BitmapSource Load(string name)
        {
            var image = new BitmapImage();
            image.BeginInit();
            image.UriSource = new Uri($"pack://application:,,,/ZaldaTo;component/Resources/Images/AmberCube/{name}", UriKind.Absolute);
            // OnLoad decodes the file now, and Freeze makes the bitmap immutable so the static
            // Lazy values can hand it to every instance.
            image.CacheOption = BitmapCacheOption.OnLoad;
            image.EndInit();
            image.Freeze();
            return image;
        }

        private static BitmapSource[] LoadFrames()
        {
            var sheet = Load("cube-sheet.png");
            var frames = new BitmapSource[64];
            for (var i = 0; i < frames.Length; i++)
            {
                // The sheet holds 8 columns of 128×144 cells, read row by row: frame 10 is column
                // 2, row 1, at (256, 144).
                var cropped = new CroppedBitmap(sheet, new Int32Rect(i % 8 * 128, i / 8 * 144, 128, 144));
                cropped.Freeze();
                frames[i] = cropped;
            }
            return frames;
        }
    }
}
