/*
 * Code-behind for a download status panel: dependency properties carry the progress fraction, a
 * file name or error line, and three detail strings, and their change callbacks copy each value
 * into a named XAML element. Progress is clamped before it reaches ApprovedBar, and ApprovedBar
 * pulses only while a download is active and no error is shown. The three detail strings share one
 * border that collapses when all of them are blank. ShowError and ClearError switch the file name
 * box between error colors and the themed background, and ShowError writes its message through
 * FileName so it reaches the screen by the same callback as a normal file name.
 */
using TelvoZa.Configuration;
using TelvoZa.Services;
using TelvoZa.Services.Exceptions;
using Microsoft.Extensions.Logging;
using System;
using System.Windows;
using System.Windows.Media;
using System.Windows.Controls;

namespace TelvoZa.Views.Controls;

public partial class ProgressBarPanel : UserControl
{
    private static readonly ILogger _logger = LogProvider.CreateLogger(typeof(ProgressBarPanel).FullName);

    // Dependency properties
    public static readonly DependencyProperty ProgressProperty =
        DependencyProperty.Register(nameof(Progress), typeof(double), typeof(ProgressBarPanel),
            new PropertyMetadata(0.0, OnProgressChanged));

    public static readonly DependencyProperty FileNameProperty =
        DependencyProperty.Register(nameof(FileName), typeof(string), typeof(ProgressBarPanel),
            new PropertyMetadata(string.Empty, OnFileNameChanged));

    public static readonly DependencyProperty DownloadSpeedProperty =
        DependencyProperty.Register(nameof(DownloadSpeed), typeof(string), typeof(ProgressBarPanel),
            new PropertyMetadata(string.Empty, OnDownloadSpeedChanged));

    public static readonly DependencyProperty TotalFilesProperty =
        DependencyProperty.Register(nameof(TotalFiles), typeof(string), typeof(ProgressBarPanel),
            new PropertyMetadata(string.Empty, OnFileCountChanged));

    public static readonly DependencyProperty DownloadedOfTotalProperty =
        DependencyProperty.Register(nameof(DownloadedOfTotal), typeof(string), typeof(ProgressBarPanel),
            new PropertyMetadata(string.Empty));

    public static readonly DependencyProperty DownloadProgressProperty =
        DependencyProperty.Register(nameof(DownloadProgress), typeof(string), typeof(ProgressBarPanel),
            new PropertyMetadata(string.Empty, OnDownloadProgressChanged));

    public static readonly DependencyProperty IsErrorProperty =
        DependencyProperty.Register(nameof(IsError), typeof(bool), typeof(ProgressBarPanel),
            new PropertyMetadata(false, OnIsErrorChanged));

    // Shape of the downloading indicator. Presentation state for AmberProgressBar:
    // it never changes what progress the bar shows, only the treatment around it.
    public static readonly DependencyProperty IsDownloadActiveProperty =
        DependencyProperty.Register(nameof(IsDownloadActive), typeof(bool), typeof(ProgressBarPanel),
            new PropertyMetadata(false, (owner, _) => ((ProgressBarPanel)owner).UpdateBarActivity()));

    // Frozen, shared brushes for the error state. Freezing avoids a change notification per control
    // and lets the brushes be shared across every ProgressBarPanel instance.
    private static readonly SolidColorBrush ErrorFileNameBrush = CreateFrozenBrush(Color.FromArgb(0xCC, 0x5A, 0x1F, 0x1F));
    private static readonly SolidColorBrush ErrorTextBrush = CreateFrozenBrush(Color.FromRgb(0xFF, 0x55, 0x55));

    public bool IsDownloadActive
    {
        get => (bool)GetValue(IsDownloadActiveProperty);
        set => SetValue(IsDownloadActiveProperty, value);
    }

    /// <summary>
    /// The bar is active only when both flags allow it, so IsDownloadActive true with IsError true
    /// gives false and an error overrides the downloading state. Called from the IsDownloadActive
    /// and IsError callbacks and from the constructor.
    /// </summary>
    private void UpdateBarActivity()
    {
        // ApprovedBar is a named XAML element and is null until InitializeComponent has connected
        // it, so an update that arrives earlier is skipped and the constructor runs this again.
        if (ApprovedBar != null)
        {
            ApprovedBar.IsActive = IsDownloadActive && !IsError;
        }
    }

    private static SolidColorBrush CreateFrozenBrush(Color color)
    {
        SolidColorBrush brush = new(color);
        brush.Freeze();
        return brush;
    }

    public double Progress
    {
        get => (double)GetValue(ProgressProperty);
        set => SetValue(ProgressProperty, value);
    }

    public string FileName
    {
        get => (string)GetValue(FileNameProperty);
        set => SetValue(FileNameProperty, value);
    }

    public string DownloadSpeed
    {
        get => (string)GetValue(DownloadSpeedProperty);
        set => SetValue(DownloadSpeedProperty, value);
    }

    public string TotalFiles
    {
        get => (string)GetValue(TotalFilesProperty);
        set => SetValue(TotalFilesProperty, value);
    }

    public string DownloadedOfTotal
    {
        get => (string)GetValue(DownloadedOfTotalProperty);
        set => SetValue(DownloadedOfTotalProperty, value);
    }

    public string DownloadProgress
    {
        get => (string)GetValue(DownloadProgressProperty);
        set => SetValue(DownloadProgressProperty, value);
    }

    public bool IsError
    {
        get => (bool)GetValue(IsErrorProperty);
        set => SetValue(IsErrorProperty, value);
    }

    /// <summary>
    /// Setting FileName updates the text through OnFileNameChanged, and IsError is set last so its
    /// callback recolors the box and stops the bar pulse. Trim drops the joining space when either
    /// part is empty, e.g. a message "Disk full." with an empty action stays "Disk full.".
    /// </summary>
    public void ShowError(PatchException ex)
    {
        // Lead with the actionable guidance so the player sees what to do (retry, free space,
        // allow the launcher through antivirus) instead of a terse mechanism message.
        FileName = $"{ex.UserMessage} {ex.SuggestedAction}".Trim();
        // Set directly on the border rather than through a property, so ClearError has to remove
        // it explicitly.
        FileNameBorder.ToolTip = $"{FileName}\n\n{ErrorMessages.SupportAdvice}";
        IsError = true;
    }

    /// <summary>
    /// Restores colors and bar activity through OnIsErrorChanged, but FileName keeps the error text
    /// until a caller sets a new one.
    /// </summary>
    public void ClearError()
    {
        IsError = false;
        FileNameBorder.ClearValue(ToolTipProperty);
    }

    /// <summary>
    /// Each setter raises its own change callback, which re-checks visibility, so once the last of
    /// the three is empty the details border collapses.
    /// </summary>
    public void ClearDownloadDetails()
    {
        DownloadSpeed = string.Empty;
        TotalFiles = string.Empty;
        DownloadProgress = string.Empty;
    }

    private void UpdateDownloadDetailsVisibility()
    {
        // Whitespace-only strings count as blank, so a speed of " " on its own still leaves the
        // border collapsed.
        bool hasVisibleText =
            !string.IsNullOrWhiteSpace(DownloadSpeed) ||
            !string.IsNullOrWhiteSpace(TotalFiles) ||
            !string.IsNullOrWhiteSpace(DownloadProgress);

        DownloadDetailsBorder.Visibility = hasVisibleText ? Visibility.Visible : Visibility.Collapsed;
    }

    public ProgressBarPanel()
    {
        InitializeComponent();

        _logger.LogDebug("ProgressBarPanel initialized");

        // Property callbacks fire only on changes, not for defaults, so the bar is synced once
        // here with the current Progress and activity state.
        UpdateProgressFillWidth();
        UpdateBarActivity();
    }

    // Property change handlers
    private static void OnProgressChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is ProgressBarPanel panel)
        {
            panel.UpdateProgressFillWidth();
        }
    }

    private static void OnFileNameChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        // The named parts can still be null before InitializeComponent has connected them; a null
        // new value is shown as empty text.
        if (d is ProgressBarPanel panel && panel.FileNameText != null)
        {
            panel.FileNameText.Text = e.NewValue as string ?? string.Empty;
        }
    }

    private static void OnDownloadSpeedChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is ProgressBarPanel panel && panel.SpeedText != null)
        {
            panel.SpeedText.Text = e.NewValue as string ?? string.Empty;
            // Any one of the three detail strings can decide whether the shared border shows, so
            // every detail callback re-evaluates it.
            panel.UpdateDownloadDetailsVisibility();
        }
    }

    private static void OnFileCountChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is ProgressBarPanel panel && panel.FileCountText != null)
        {
            panel.FileCountText.Text = e.NewValue as string ?? string.Empty;
            panel.UpdateDownloadDetailsVisibility();
        }
    }

    private static void OnDownloadProgressChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is ProgressBarPanel panel && panel.SizeText != null)
        {
            panel.SizeText.Text = e.NewValue as string ?? string.Empty;
            panel.UpdateDownloadDetailsVisibility();
        }
    }

    private static void OnIsErrorChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        // Both named parts are recolored below, so both must already exist.
        if (d is not ProgressBarPanel panel || panel.FileNameBorder == null || panel.FileNameText == null)
        {
            return;
        }

        bool isError = (bool)e.NewValue;

        if (isError)
        {
            panel.FileNameBorder.Background = ErrorFileNameBrush;
        }
        else
        {
            // Hand the background back to the themed resource rather than a hardcoded color,
            // so the file name box matches the rest of the patcher UI.
            panel.FileNameBorder.SetResourceReference(Border.BackgroundProperty, "StatusStripBackgroundBrush");
        }

        // The non-error foreground is a fixed white rather than a themed resource.
        panel.FileNameText.Foreground = isError ? ErrorTextBrush : Brushes.White;

        // An errored patch must not keep pulsing as if it were still downloading.
        panel.UpdateBarActivity();
    }

    // Update method for visual fill
    private void UpdateProgressFillWidth()
    {
        // Math.Clamp passes NaN through unchanged, so NaN is mapped to 0 first; other values are
        // limited to 0..1, e.g. 1.3 becomes 1.0 and -0.2 becomes 0.0.
        double clamped = double.IsNaN(Progress) ? 0.0 : Math.Clamp(Progress, 0.0, 1.0);

        if (ApprovedBar != null)
        {
            ApprovedBar.Progress = clamped;
        }
    }
}
