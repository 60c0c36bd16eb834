/*
 * Captures all monitors as one frozen WPF bitmap, cuts rectangles out of it, and shows a cut image
 * in a borderless topmost window that can be dragged, zoomed with the wheel and closed.
 * CaptureScreen returns the image together with the virtual-screen rectangle it covers, and
 * CropImage takes a pixel rectangle of that image. PinnedImageWindow receives such an image plus a
 * screen position, and sizes itself through Win32 once its handle exists and again on every zoom
 * step.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Runtime.InteropServices;
using Zwischenablage.Foto;

namespace ClipboardApp;

/// <summary>Schwebendes Fenster zum Anheften eines Bildes (Mausrad = Zoom, Ziehen = Verschieben,
/// Doppelklick/Esc = schließen).</summary>
public sealed class PinnedImageWindow : Window
{
    private readonly BitmapSource quelle;
    private readonly int quellX, quellY;
    /// <summary>
    /// Scale of the shown image relative to its pixel size; the wheel handler keeps it between 0.1
    /// and 8.
    /// </summary>
    private double zoom = 1;
    [DllImport("user32.dll")] private static extern bool SetWindowPos(IntPtr h, IntPtr before, int x, int y, int cx, int cy, uint flags);
    [DllImport("user32.dll")] private static extern bool GetWindowRect(IntPtr h, out WindowRect r);
    [StructLayout(LayoutKind.Sequential)] private struct WindowRect { public int Left, Top, Right, Bottom; }

    public PinnedImageWindow(BitmapSource quelle, int screenX, int screenY, Brush rand, bool weichzeichnen)
    {
        this.quelle = quelle; quellX = screenX; quellY = screenY;
        WindowStyle = WindowStyle.None; ResizeMode = ResizeMode.NoResize; ShowInTaskbar = false; Topmost = true;
        Title = Translator.Translate("Angeheftet");
        Background = rand;
        // The one-unit margin lets the Background brush show as a frame around the image, which is
        // why Skalieren adds 2 to each size.
        var bild = new Image { Source = quelle, Stretch = Stretch.Fill, Margin = new Thickness(1) };
        RenderOptions.SetBitmapScalingMode(bild, weichzeichnen ? BitmapScalingMode.HighQuality : BitmapScalingMode.NearestNeighbor);
        Content = bild;
        // Skalieren needs the window handle, which exists only from SourceInitialized on, so the
        // first sizing waits for this event.
        SourceInitialized += (_, _) => ErstGroesse();
        MouseLeftButtonDown += (_, e) => { if (e.ClickCount == 2) Close(); else DragMove(); };
        // Each wheel event multiplies or divides by 1.1, however large its Delta is: from 1, two
        // steps up give 1.21.
        MouseWheel += (_, e) => { zoom = Math.Clamp(zoom * (e.Delta > 0 ? 1.1 : 1 / 1.1), 0.1, 8); Skalieren(true); };
        KeyDown += (_, e) => { if (e.Key == Key.Escape) Close(); };
        var menu = new ContextMenu();
        var kopieren = new MenuItem { Header = Translator.Translate("Kopieren") };
        kopieren.Click += (_, _) => Clipboard.SetImage(quelle);
        var schliessen = new MenuItem { Header = Translator.Translate("Schließen") };
        schliessen.Click += (_, _) => Close();
        menu.Items.Add(kopieren); menu.Items.Add(schliessen); ContextMenu = menu;
    }

    private void ErstGroesse() => Skalieren(false);
    /// <summary>Beim Zoomen bleibt die linke obere Ecke des Fensters an ihrem Platz.</summary>
    private void Skalieren(bool ortBehalten)
    {
        IntPtr h = new WindowInteropHelper(this).Handle;
        // Example: a 200×100 image at zoom 1.1 gives 222×112.
        int w = (int)(quelle.PixelWidth * zoom) + 2, hh = (int)(quelle.PixelHeight * zoom) + 2;
        // On zoom, the current top-left corner stays put. At first sizing, the window goes one
        // pixel up and left of the capture spot, so the image inside the border lands exactly
        // there.
        if (ortBehalten && GetWindowRect(h, out var r))
            SetWindowPos(h, IntPtr.Zero, r.Left, r.Top, w, hh, 0x14); // SWP_NOZORDER | SWP_NOACTIVATE
        else { SetWindowPos(h, IntPtr.Zero, quellX - 1, quellY - 1, w, hh, 0x14); SetWindowPos(h, IntPtr.Zero, quellX - 1, quellY - 1, w, hh, 0x14); }
    }
}

/// <summary>Bildschirmaufnahme: der gesamte virtuelle Schirm als ein WPF-Bild, plus das Schnitt.</summary>
public static class ScreenCapture
{
    /// <summary>Nimmt den virtuellen Schirm (alle Monitore) auf.</summary>
    public static (BitmapSource bild, Int32Rect rahmen) CaptureScreen()
    {
        var w = System.Windows.Forms.SystemInformation.VirtualScreen;
        // The bitmap is disposed on return, but the pixels are copied into a managed array before
        // that.
        using var bmp = new System.Drawing.Bitmap(w.Width, w.Height, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
        using (var g = System.Drawing.Graphics.FromImage(bmp))
            g.CopyFromScreen(w.Left, w.Top, 0, 0, w.Size, System.Drawing.CopyPixelOperation.SourceCopy);
        var data = bmp.LockBits(new System.Drawing.Rectangle(0, 0, w.Width, w.Height), System.Drawing.Imaging.ImageLockMode.ReadOnly, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
        try
        {
            // Stride can be larger than Width×4, so the buffer holds whole padded rows and Create
            // gets the same stride.
            byte[] pixel = new byte[data.Stride * w.Height];
            System.Runtime.InteropServices.Marshal.Copy(data.Scan0, pixel, 0, pixel.Length);
            // Every fourth byte is alpha in BGRA order, and forcing it to 255 makes all pixels
            // opaque.
            for (int i = 3; i < pixel.Length; i += 4) pixel[i] = 255;
            var img = BitmapSource.Create(w.Width, w.Height, 96, 96, PixelFormats.Bgra32, null, pixel, data.Stride);
            img.Freeze();
            // Left and Top are negative when a monitor lies left of or above the primary one.
            return (img, new Int32Rect(w.Left, w.Top, w.Width, w.Height));
        }
        finally { bmp.UnlockBits(data); }
    }

    public static BitmapSource CropImage(BitmapSource quelle, Int32Rect rahmen)
    {
        // The rectangle is in pixel coordinates of quelle, not of the screen.
        var ausschnitt = new CroppedBitmap(quelle, rahmen);
        ausschnitt.Freeze();
        return ausschnitt;
    }
}
