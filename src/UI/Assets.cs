/*
 * Loads an image bundled as an Avalonia resource by file name. It returns null instead of throwing
 * when the asset is absent or cannot be read.
 */
using Avalonia.Controls;
using Avalonia.Platform;

namespace ObraNia.UI;

public static class Assets {
    public static Image? TryImage(string fileName, double width) {
        try {
            var uri = new Uri("avares://ObraNia/Assets/" + fileName);
            if (!AssetLoader.Exists(uri)) return null;
            using var stream = AssetLoader.Open(uri);
            return new Image {
                Source = new Avalonia.Media.Imaging.Bitmap(stream),
                Width = width,
                Stretch = Avalonia.Media.Stretch.Uniform,
            };
        } catch (Exception ex) when (ex is IOException or NotSupportedException) {
            return null;
        }
    }
}
