using System.IO;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Zwischenablage.Daten;

/// <summary>Bilder des Verlaufs: PNG lesen und schreiben, Miniaturen.</summary>
public static class ImageUtilities
{
    /// <summary>Liest ein PNG (oder ein anderes Bildformat); null, wenn es sich nicht lesen lässt.</summary>
    public static BitmapSource? DecodeImage(byte[] daten)
    {
        try
        {
            using var strom = new MemoryStream(daten);
            // OnLoad reads all pixels now, so the stream can be disposed when this method returns.
            var bild = BitmapFrame.Create(strom, BitmapCreateOptions.None, BitmapCacheOption.OnLoad);
            // Frozen, the image can be used from threads other than the decoding one.
            bild.Freeze();
            return bild;
        }
        catch (Exception ex) when (ex is NotSupportedException or FileFormatException or ArgumentException)
        {
            return null;
        }
    }

    public static byte[] EncodePng(BitmapSource bild)
    {
        var kodierer = new PngBitmapEncoder();
        kodierer.Frames.Add(BitmapFrame.Create(bild));
        using var strom = new MemoryStream();
        kodierer.Save(strom);
        return strom.ToArray();
    }

    /// <summary>Das Bild als PNG, auf <paramref name="groesse"/> Pixel an der längeren Seite gebracht.</summary>
    public static byte[] CreateThumbnail(BitmapSource bild, int groesse)
    {
        // The longer side becomes groesse, and small images are scaled up. 1920x1080 at 160 gives
        // 160x90, and 80x40 gives 160x80. Max(1, …) prevents division by zero.
        double faktor = (double)groesse / Math.Max(1, Math.Max(bild.PixelWidth, bild.PixelHeight));
        var klein = new TransformedBitmap(bild, new ScaleTransform(faktor, faktor));
        klein.Freeze();
        return EncodePng(klein);
    }
}
