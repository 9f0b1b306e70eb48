using System.IO;
using System.Text.Json;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using TelvoZa.Views.Controls;

namespace TelvoZa.Diagnostics;

/// <summary>
/// The --verify-progress-bar job: builds the progress bar panel off-screen with the app's resources,
/// lays it out, renders it, and writes to the file how much of the bar the rendered fill covers
/// beside the progress it was given.
/// </summary>
public static class BarAssetDiagnostics
{
    private const double Progress = 0.5;

    public static async Task RunAsync(string outputPath)
    {
        var panel = new ProgressBarPanel
        {
            Width = 480,
            Progress = Progress,
            FileName = "Progress bar diagnostics",
            IsDownloadActive = true
        };
        panel.Measure(new Size(panel.Width, double.PositiveInfinity));
        panel.Arrange(new Rect(panel.DesiredSize));
        panel.UpdateLayout();

        int width = (int)Math.Ceiling(panel.ActualWidth);
        int height = (int)Math.Ceiling(panel.ActualHeight);
        var bitmap = new RenderTargetBitmap(width, height, 96, 96, PixelFormats.Pbgra32);
        bitmap.Render(panel);

        // The fill is amber over a dark track, so along the bar's middle row a pixel counts as
        // filled when its red channel is bright.
        var bar = panel.ApprovedBar;
        var barBounds = bar.TransformToAncestor(panel).TransformBounds(new Rect(bar.RenderSize));
        int row = (int)(barBounds.Top + barBounds.Height / 2);
        int left = (int)barBounds.Left;
        int barWidth = (int)barBounds.Width;
        var pixels = new byte[barWidth * 4];
        bitmap.CopyPixels(new Int32Rect(left, row, barWidth, 1), pixels, barWidth * 4, 0);
        int filled = 0;
        for (int i = 0; i < barWidth; i++)
        {
            if (pixels[i * 4 + 2] > 0x80) filled++;
        }

        double renderedFill = barWidth > 0 ? (double)filled / barWidth : 0;
        await File.WriteAllTextAsync(outputPath, JsonSerializer.Serialize(new
        {
            PanelWidth = width,
            PanelHeight = height,
            BarWidth = barWidth,
            BarHeight = barBounds.Height,
            Progress,
            RenderedFill = renderedFill,
            // One pixel either way is rounding at the fill's edge.
            Passed = barWidth > 0 && Math.Abs(renderedFill - Progress) * barWidth <= 1
        }));
    }
}
