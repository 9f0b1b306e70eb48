/*
 * Builds a frozen, cached ImageBrush for a button background by picking a state image from the
 * enabled, selected and pressed flags and tinting it with a brush color. Source bitmaps are loaded
 * once per image name, and brushes are cached per image and final color, so repeated bindings
 * reuse the same brush.
 */
using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace TelvoZa.Views.Controls;

// Tints the button artwork by multiplying every pixel with the requested color.
public sealed class MainActionSurfaceConverter : IMultiValueConverter
{
    /// <summary>
    /// Cache keys use the resolved color, so each state variant of an accent color gets its own
    /// brush.
    /// </summary>
    private readonly Dictionary<string, BitmapSource> _sources = [];
    private readonly Dictionary<(string Surface, Color Color), ImageBrush> _surfaces = [];

    public Color Green { get; set; }
    public Color GreenHover { get; set; }
    public Color GreenPressed { get; set; }
    public Color Red { get; set; }
    public Color RedHover { get; set; }
    public Color RedPressed { get; set; }
    public Color Disabled { get; set; }

    public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
    {
        // Expects the brush, enabled, selected and pressed values in that order; anything else
        // yields UnsetValue.
        if (values.Length != 4 || values[0] is not SolidColorBrush { } requested
            || values[1] is not bool enabled || values[2] is not bool selected
            || values[3] is not bool pressed)
        {
            return DependencyProperty.UnsetValue;
        }

        var surface = !enabled ? "SmallButton_Disabled.png"
            : pressed ? "SmallButton_Pressed.png"
            : selected ? "SmallButton_Selected.png" : "SmallButton.png";
        var color = requested.Color;
        // A fully transparent brush is treated as white, which leaves the artwork untinted.
        if (color.A == 0) color = Colors.White;
        // Accent colors switch to their state variants; other colors stay exact.
        if (color == Green || color == Red)
        {
            // For example, Green while pressed becomes GreenPressed and Red while selected becomes
            // RedHover, while a disabled button uses Disabled for both.
            var isGreen = color == Green;
            color = !enabled ? Disabled
                : pressed ? isGreen ? GreenPressed : RedPressed
                : selected ? isGreen ? GreenHover : RedHover : color;
        }
        if (_surfaces.TryGetValue((surface, color), out var cached)) return cached;

        if (!_sources.TryGetValue(surface, out var source))
        {
            var image = new BitmapImage();
            image.BeginInit();
            image.UriSource = new Uri("pack://application:,,,/ZaldaTo;component/Resources/Images/" + surface);
            image.CacheOption = BitmapCacheOption.OnLoad;
            image.EndInit();
            // Converting to Bgra32 fixes the byte order that the tint loop relies on.
            source = new FormatConvertedBitmap(image, PixelFormats.Bgra32, null, 0);
            source.Freeze();
            _sources.Add(surface, source);
        }

        var stride = source.PixelWidth * 4;
        var pixels = new byte[stride * source.PixelHeight];
        source.CopyPixels(pixels, stride, 0);
        for (var i = 0; i < pixels.Length; i += 4)
        {
            // Each channel is scaled by color/255 with rounding; a pixel byte of 200 with a
            // channel of 128 gives (25600 + 127) / 255 = 100.
            pixels[i] = (byte)((pixels[i] * color.B + 127) / 255);
            pixels[i + 1] = (byte)((pixels[i + 1] * color.G + 127) / 255);
            pixels[i + 2] = (byte)((pixels[i + 2] * color.R + 127) / 255);
            pixels[i + 3] = (byte)((pixels[i + 3] * color.A + 127) / 255);
        }

        var colored = BitmapSource.Create(source.PixelWidth, source.PixelHeight, source.DpiX, source.DpiY,
            PixelFormats.Bgra32, null, pixels, stride);
        colored.Freeze();
        var brush = new ImageBrush(colored) { Stretch = Stretch.Fill };
        brush.Freeze();
        // The brush is frozen, so one instance can be shared by every binding that hits this key.
        _surfaces.Add((surface, color), brush);
        return brush;
    }

    public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
        => throw new NotSupportedException();
}
